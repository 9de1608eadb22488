/*
 * Holds display data for a paged view: Row describes one display line, Theme keeps shared colors
 * and a font family in static properties, and PageMetrics holds page size and margins plus the
 * content area derived from them.
 */
using System.Collections.Generic;
using System.Drawing;

namespace XReViewer
{
	/// <summary>
	/// Eine einzelne Darstellungszeile.
	/// </summary>
	public class Row
	{
		public RowKind Kind { get; set; }
		public string Caption { get; set; }
		public string Label { get; set; }
		public string Value { get; set; }
		public List<string> Cells { get; set; }
		public float GapSize { get; set; }
		public int IssueSeverity { get; set; }

		/// <summary>
		/// A new Row is a spacer with empty texts, null Cells, and zero gap and severity.
		/// </summary>
		public Row()
		{
			Kind = RowKind.Spacer;
			Caption = "";
			Label = "";
			Value = "";
			Cells = null;
			GapSize = 0;
			IssueSeverity = 0;
		}
	}

	/// <summary>
	/// Farben und Schriftart fuer die Darstellung.
	/// </summary>
	public static class Theme
	{
		public static Color ColorBrand { get; set; }
		public static Color ColorText { get; set; }
		public static Color ColorMuted { get; set; }
		public static Color ColorFieldBack { get; set; }
		public static Color ColorLine { get; set; }
		public static Color ColorTableHead { get; set; }
		public static string FontFamilyName { get; set; }

		/// <summary>
		/// The static constructor sets the defaults once, before first use. Because the properties
		/// are settable, a later change is seen by every reader of Theme.
		/// </summary>
		static Theme()
		{
			ColorBrand      = Color.FromArgb(255, 33,  90,  160);
			ColorText       = Color.FromArgb(255, 30,  30,  30);
			ColorMuted      = Color.FromArgb(255, 110, 110, 110);
			ColorFieldBack  = Color.FromArgb(255, 236, 238, 240);
			ColorLine       = Color.FromArgb(255, 190, 190, 190);
			ColorTableHead  = Color.FromArgb(255, 224, 228, 233);
			FontFamilyName  = "Segoe UI";
		}
	}

	/// <summary>
	/// Seitenabmessungen.
	/// </summary>
	public class PageMetrics
	{
		public float PageWidth { get; set; }
		public float PageHeight { get; set; }
		public float MarginLeft { get; set; }
		public float MarginRight { get; set; }
		public float MarginTop { get; set; }
		public float MarginBottom { get; set; }
		public float HeaderHeight { get; set; }
		public float FooterHeight { get; set; }

		public PageMetrics()
		{
			PageWidth = 595;     // A4-Breite
			PageHeight = 842;    // A4-Hoehe
			MarginLeft = 42;
			MarginRight = 42;
			MarginTop = 34;
			MarginBottom = 30;
			HeaderHeight = 46;
			FooterHeight = 26;
		}

		/// <summary>
		/// The derived values are recomputed on each access, so they follow any margin change. With
		/// the defaults: ContentWidth 595 - 42 - 42 = 511, ContentTop 34 + 46 = 80, ContentBottom
		/// 842 - 30 - 26 = 786, ContentHeight 786 - 80 = 706.
		/// </summary>
		public float ContentWidth
		{
			get { return PageWidth - MarginLeft - MarginRight; }
		}

		public float ContentTop
		{
			get { return MarginTop + HeaderHeight; }
		}

		public float ContentBottom
		{
			get { return PageHeight - MarginBottom - FooterHeight; }
		}

		public float ContentHeight
		{
			get { return ContentBottom - ContentTop; }
		}
	}
}
