/*
 * Hosts the viewer window for an electronic invoice XML file. Loading parses the file, turns it
 * into layout rows, splits the rows into pages measured in points, and renders one bitmap per page
 * for a scrolling preview. The invoice, row list, page-break list and page bitmaps are shared
 * state. A successful load sets them together and the close command clears them together. Preview,
 * printing and PDF export all draw from the same rows and breaks, so pages match across outputs.
 * Validation runs either through an online service or a locally downloaded validator, and reports
 * open in the default browser, with shell execution as the fallback.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Printing;

namespace XReViewer
{
    /// <summary>
    /// The window is either empty (oInvoice null, no bitmaps, no breaks) or loaded, in which case
    /// oInvoice, oRows, oBreaks and oPageBitmaps describe the same document. Document commands
    /// depend on UpdateUiState disabling them while the window is empty.
    /// </summary>
    public class MainForm : Form
    {
        private MenuStrip oMenu;
        private ToolStrip oToolStrip;
        private StatusStrip oStatusStrip;
        private ToolStripStatusLabel oStatusLabel;
        private ToolStripStatusLabel oZoomLabel;
        private Panel oPreviewPanel;
        private PrintDocument oPrintDoc;

        /// <summary>
        /// These are kept as fields, unlike the open, exit, zoom, configure and about entries,
        /// because UpdateUiState toggles their Enabled flag whenever a document is loaded or
        /// closed.
        /// </summary>
        private ToolStripMenuItem oCloseItem;
        private ToolStripMenuItem oPdfItem;
        private ToolStripMenuItem oPrintItem;
        private ToolStripMenuItem oXmlItem;
        private ToolStripButton oBtnClose;
        private ToolStripButton oBtnPdf;
        private ToolStripButton oBtnPrint;
        private ToolStripButton oBtnXml;
        private ToolStripMenuItem oOnlineValItem;
        private ToolStripButton oBtnOnlineVal;
        private ToolStripMenuItem oKositItem;
        private ToolStripMenuItem oKositCfgItem;
        private ToolStripButton oBtnKosit;

        /// <summary>
        /// Null while no document is loaded; this is the flag that UpdateUiState and the command
        /// handlers test.
        /// </summary>
        private Invoice oInvoice;
        /// <summary>
        /// Layout rows after expansion against measured text; null when nothing is loaded. The page
        /// ranges in oBreaks index into this list.
        /// </summary>
        private List<Row> oRows;
        private PageMetrics oMetrics;
        /// <summary>
        /// Start row index of each page in oRows, so its count is the page count. Page i covers
        /// rows from oBreaks[i] up to but not including oBreaks[i + 1], and the last page runs to
        /// the end of oRows. For breaks 0, 40, 85 and 100 rows, the pages hold rows 0–39, 40–84 and
        /// 85–99.
        /// </summary>
        private List<int> oBreaks;
        /// <summary>
        /// One rendered bitmap per page at the current zoom. This form owns them and disposes the
        /// old set before each rebuild and on close.
        /// </summary>
        private List<Bitmap> oPageBitmaps;
        /// <summary>
        /// Preview zoom in percent, changed in steps of 15 between 40 and 250. It affects only the
        /// preview bitmaps, not printing or PDF output.
        /// </summary>
        private int nZoomPercent;
        /// <summary>
        /// Index of the next page to print; OnBeginPrint resets it and each OnPrintPage call
        /// advances it by one.
        /// </summary>
        private int nPrintPageIdx;
        /// <summary>
        /// Last write time of the running assembly, or empty. It is captured once so the title can
        /// carry it after both load and close.
        /// </summary>
        private string cBuildDate;

        /// <summary>
        /// Vertical pixel gap between preview pages, used both for the scroll extent and when
        /// painting, so the two stay in step.
        /// </summary>
        private const float PAGE_GAP = 22f;

        /// <summary>
        /// Empty state is set up before BuildUi because BuildUi ends with UpdateUiState, which
        /// reads oInvoice. An initial file that is empty or does not exist is silently ignored. One
        /// that exists goes through LoadFile, so a parse error shows the same message box as an
        /// interactive open.
        /// </summary>
        public MainForm(string cInitialFile)
        {
            oMetrics = new PageMetrics();
            oRows = null;
            oBreaks = new List<int>();
            oPageBitmaps = new List<Bitmap>();
            nZoomPercent = 100;
            oInvoice = null;

            cBuildDate = GetBuildDateText();

            BuildUi();

            // Files dropped anywhere on the form are accepted; the two handlers below filter for
            // file drops and choose which file to load.
            AllowDrop = true;
            DragEnter += OnFormDragEnter;
            DragDrop += OnFormDragDrop;

            if (!string.IsNullOrEmpty(cInitialFile) && File.Exists(cInitialFile))
            {
                LoadFile(cInitialFile);
            }
        }

        /// <summary>
        /// Menu items and toolbar buttons share the same click handlers, so both routes behave
        /// identically. Controls are added in this order: menu, toolbar, status bar, then the fill
        /// panel.
        /// </summary>
        private void BuildUi()
        {
            Text = "xREViewer - XRechnung-Betrachter Computer-Software Zenvifen GmbH" + BuildDateSuffix();
            Width = 1040;
            Height = 1000;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(235, 235, 238);

            // Menu
            oMenu = new MenuStrip();
            ToolStripMenuItem oFileMenu = new ToolStripMenuItem("&Datei");
            ToolStripMenuItem oOpenItem = new ToolStripMenuItem("&" + Ux.OE_UP + "ffnen...", null, OnOpenClick);
            oOpenItem.ShortcutKeys = Keys.Control | Keys.O;
            oCloseItem = new ToolStripMenuItem("&Schlie" + Ux.SZ + "en", null, OnCloseClick);
            oCloseItem.ShortcutKeys = Keys.Control | Keys.W;
            oPdfItem = new ToolStripMenuItem("Als &PDF speichern...", null, OnSaveAsPdfClick);
            oPdfItem.ShortcutKeys = Keys.Control | Keys.S;
            oPrintItem = new ToolStripMenuItem("&Drucken...", null, OnPrintClick);
            oPrintItem.ShortcutKeys = Keys.Control | Keys.P;
            oXmlItem = new ToolStripMenuItem("XML im &Browser anzeigen", null, OnShowXmlClick);
            oXmlItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.X;
            oOnlineValItem = new ToolStripMenuItem("&Online validieren (service-bw.de, automatisch)", null, OnOnlineValidateClick);
            oOnlineValItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.E;
            oKositItem = new ToolStripMenuItem("Mit lokalem &KoSIT-Validator pr" + Ux.UE_LO + "fen...", null, OnKositValidateClick);
            oKositItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.K;
            oKositCfgItem = new ToolStripMenuItem("KoSIT-Validator konfigurieren...", null, OnKositConfigureClick);
            ToolStripMenuItem oExitItem = new ToolStripMenuItem("&Beenden", null, OnExitClick);

            oFileMenu.DropDownItems.Add(oOpenItem);
            oFileMenu.DropDownItems.Add(oCloseItem);
            oFileMenu.DropDownItems.Add(new ToolStripSeparator());
            oFileMenu.DropDownItems.Add(oXmlItem);
            oFileMenu.DropDownItems.Add(oOnlineValItem);
            oFileMenu.DropDownItems.Add(oKositItem);
            oFileMenu.DropDownItems.Add(oKositCfgItem);
            oFileMenu.DropDownItems.Add(oPdfItem);
            oFileMenu.DropDownItems.Add(oPrintItem);
            oFileMenu.DropDownItems.Add(new ToolStripSeparator());
            oFileMenu.DropDownItems.Add(oExitItem);

            ToolStripMenuItem oHelpMenu = new ToolStripMenuItem("&Hilfe");
            ToolStripMenuItem oAboutItem = new ToolStripMenuItem(Ux.UE_UP + "ber xREViewer...", null, OnAboutClick);
            oHelpMenu.DropDownItems.Add(oAboutItem);

            oMenu.Items.Add(oFileMenu);
            oMenu.Items.Add(oHelpMenu);
            MainMenuStrip = oMenu;
            Controls.Add(oMenu);

            // Toolbar
            oToolStrip = new ToolStrip();
            ToolStripButton oBtnOpen = new ToolStripButton(Ux.OE_UP + "ffnen");
            oBtnOpen.Click += OnOpenClick;
            oBtnClose = new ToolStripButton("Schlie" + Ux.SZ + "en");
            oBtnClose.Click += OnCloseClick;
            oBtnPdf = new ToolStripButton("Als PDF speichern");
            oBtnPdf.Click += OnSaveAsPdfClick;
            oBtnPrint = new ToolStripButton("Drucken");
            oBtnPrint.Click += OnPrintClick;
            oBtnXml = new ToolStripButton("XML im Browser");
            oBtnXml.Click += OnShowXmlClick;
            oBtnOnlineVal = new ToolStripButton("Online validieren");
            oBtnOnlineVal.Click += OnOnlineValidateClick;
            oBtnKosit = new ToolStripButton("KoSIT-Validator (lokal)");
            oBtnKosit.Click += OnKositValidateClick;
            ToolStripButton oBtnZoomOut = new ToolStripButton("Verkleinern");
            oBtnZoomOut.Click += OnZoomOutClick;
            ToolStripButton oBtnZoomIn = new ToolStripButton("Vergr" + Ux.OE_LO + Ux.SZ + "ern");
            oBtnZoomIn.Click += OnZoomInClick;

            oToolStrip.Items.Add(oBtnOpen);
            oToolStrip.Items.Add(oBtnClose);
            oToolStrip.Items.Add(new ToolStripSeparator());
            oToolStrip.Items.Add(oBtnXml);
            oToolStrip.Items.Add(oBtnOnlineVal);
            oToolStrip.Items.Add(oBtnKosit);
            oToolStrip.Items.Add(oBtnPdf);
            oToolStrip.Items.Add(oBtnPrint);
            oToolStrip.Items.Add(new ToolStripSeparator());
            oToolStrip.Items.Add(oBtnZoomOut);
            oToolStrip.Items.Add(oBtnZoomIn);
            Controls.Add(oToolStrip);

            // Status bar
            oStatusStrip = new StatusStrip();
            oStatusLabel = new ToolStripStatusLabel("Keine Datei geladen. Datei > " + Ux.OE_UP + "ffnen, per Kommandozeile " + Ux.UE_LO + "bergeben oder auf das Fenster ziehen.");
            oStatusLabel.Spring = true;
            oStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            oZoomLabel = new ToolStripStatusLabel("100 %");
            oStatusStrip.Items.Add(oStatusLabel);
            oStatusStrip.Items.Add(oZoomLabel);
            Controls.Add(oStatusStrip);

            // Preview panel
            oPreviewPanel = new Panel();
            oPreviewPanel.Dock = DockStyle.Fill;
            oPreviewPanel.AutoScroll = true;
            oPreviewPanel.BackColor = Color.FromArgb(235, 235, 238);
            oPreviewPanel.Paint += OnPreviewPaint;
            Controls.Add(oPreviewPanel);
            // Windows Forms docks controls from the back of the z-order to the front. Bringing the
            // fill panel to the front lets it take only the area left after the menu, toolbar and
            // status bar are placed, so the bars do not overlap the preview.
            oPreviewPanel.BringToFront();

            // Print document
            oPrintDoc = new PrintDocument();
            oPrintDoc.BeginPrint += OnBeginPrint;
            oPrintDoc.PrintPage += OnPrintPage;
            ApplyA4Layout(oPrintDoc);

            // No file is loaded yet here, so this disables every document command.
            UpdateUiState();
        }

        /// <summary>
        /// Selects an A4 entry from the printer's paper list (the last one if several report A4),
        /// then sets zero margins and portrait. An exception is swallowed, and any settings applied
        /// before it remain.
        /// </summary>
        private void ApplyA4Layout(PrintDocument oDoc)
        {
            PaperSize oSize = null;
            try
            {
                foreach (PaperSize oP in oDoc.PrinterSettings.PaperSizes)
                {
                    if (oP.Kind == PaperKind.A4)
                    {
                        oSize = oP;
                    }
                }
                if (oSize != null)
                {
                    oDoc.DefaultPageSettings.PaperSize = oSize;
                }
                oDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                oDoc.DefaultPageSettings.Landscape = false;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Uses the file modification time of the executing assembly as a build stamp, formatted as
        /// day.month.year hour:minute. Returns an empty string when the location is empty, the file
        /// is missing, or reading it throws.
        /// </summary>
        private string GetBuildDateText()
        {
            try
            {
                string cPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(cPath) || !File.Exists(cPath))
                {
                    return "";
                }
                DateTime dtTime = File.GetLastWriteTime(cPath);
                return dtTime.ToString("dd.MM.yyyy HH:mm");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// An empty build date yields no suffix, so the title never shows an empty "(Build: )".
        /// </summary>
        private string BuildDateSuffix()
        {
            if (string.IsNullOrEmpty(cBuildDate))
            {
                return "";
            }
            return " (Build: " + cBuildDate + ")";
        }

        /// <summary>
        /// Parses the file and builds layout rows. It then expands and paginates them against a
        /// throwaway 10 by 10 bitmap whose Graphics works in points, so measuring depends on no
        /// window or printer. Only then does it rebuild the preview bitmaps and update the title
        /// and status. Exceptions reach the catch and are shown with their message; nothing is
        /// rethrown.
        /// </summary>
        public void LoadFile(string cPath)
        {
            try
            {
                Invoice oNewInvoice = InvoiceParser.ParseFile(cPath);
                List<Row> oNewRows = InvoiceLayoutBuilder.Build(oNewInvoice);
                List<int> oNewBreaks;
                using (Bitmap oMeasureBmp = new Bitmap(10, 10))
                using (Graphics oMeasureG = Graphics.FromImage(oMeasureBmp))
                {
                    // Measuring in points matches the unit used by the preview (through its 72 dpi
                    // scale) and by printing, so the page breaks computed here suit both.
                    oMeasureG.PageUnit = GraphicsUnit.Point;
                    // Paginate receives the list that ExpandRows returned, so the break indices
                    // refer to the expanded rows that are stored and drawn later.
                    oNewRows = DocumentPainter.ExpandRows(oMeasureG, oNewRows, oMetrics);
                    oNewBreaks = DocumentPainter.Paginate(oMeasureG, oNewRows, oMetrics);
                }
                // The loaded invoice is replaced only once layout and pagination have succeeded,
                // so a failure keeps the previous invoice, rows and breaks together.
                oInvoice = oNewInvoice;
                oRows = oNewRows;
                oBreaks = oNewBreaks;

                RebuildPreviewBitmaps();

                Text = "xREViewer - " + Path.GetFileName(cPath) + BuildDateSuffix();
                oStatusLabel.Text = Path.GetFileName(cPath) + "   |   Format: " + oInvoice.SourceFormat.ToString() + "   |   " + InvoiceLayoutBuilder.KindLabel(oInvoice) + " " + oInvoice.InvoiceNumber + "   |   " + oBreaks.Count.ToString() + " Seite(n)";
                UpdateUiState();
            }
            catch (Exception oEx)
            {
                MessageBox.Show(this, "Die Datei konnte nicht als XRechnung (UBL/CII) gelesen werden:" + Environment.NewLine + Environment.NewLine + oEx.Message, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Does nothing when no document is loaded. Otherwise it disposes every page bitmap and
        /// returns the shared state to the constructor's empty values. It then resets the scroll
        /// extent so the panel no longer scrolls over removed pages, and repaints to show the drop
        /// hint.
        /// </summary>
        private void OnCloseClick(object sender, EventArgs e)
        {
            if (oInvoice == null)
            {
                return;
            }
            foreach (Bitmap oBmp in oPageBitmaps)
            {
                oBmp.Dispose();
            }
            oPageBitmaps = new List<Bitmap>();
            oInvoice = null;
            oRows = null;
            oBreaks = new List<int>();
            Text = "xREViewer - XRechnung-Betrachter Computer-Software Zenvifen GmbH" + BuildDateSuffix();
            oStatusLabel.Text = "Keine Datei geladen. Datei > " + Ux.OE_UP + "ffnen, per Kommandozeile " + Ux.UE_LO + "bergeben oder auf das Fenster ziehen.";
            oPreviewPanel.AutoScrollMinSize = new Size(0, 0);
            oPreviewPanel.Invalidate();
            UpdateUiState();
        }

        /// <summary>
        /// Ties the Enabled state of each document command, menu item and toolbar button alike, to
        /// whether oInvoice is set. Open, exit, zoom, validator configuration and about stay
        /// enabled regardless. It is called after each successful load and each close.
        /// </summary>
        private void UpdateUiState()
        {
            bool bLoaded = (oInvoice != null);
            oCloseItem.Enabled = bLoaded;
            oPdfItem.Enabled = bLoaded;
            oPrintItem.Enabled = bLoaded;
            oXmlItem.Enabled = bLoaded;
            oBtnClose.Enabled = bLoaded;
            oBtnPdf.Enabled = bLoaded;
            oBtnPrint.Enabled = bLoaded;
            oBtnXml.Enabled = bLoaded;
            oOnlineValItem.Enabled = bLoaded;
            oBtnOnlineVal.Enabled = bLoaded;
            oKositItem.Enabled = bLoaded;
            oBtnKosit.Enabled = bLoaded;
        }

        /// <summary>
        /// Disposes the old page bitmaps and, if a document is loaded, renders every page at the
        /// current zoom into a fresh bitmap. It then sets the panel's scroll extent to fit them and
        /// repaints. With no document it only repaints, leaving the zoom label and scroll extent
        /// unchanged.
        /// </summary>
        private void RebuildPreviewBitmaps()
        {
            foreach (Bitmap oOld in oPageBitmaps)
            {
                oOld.Dispose();
            }
            oPageBitmaps = new List<Bitmap>();

            if (oInvoice == null)
            {
                oPreviewPanel.Invalidate();
                return;
            }

            // Zoom is applied as a scale from points (72 per inch) to the zoom dpi, while layout
            // stays in points. At 100 % this gives 96 dpi; at 115 % it gives 110 dpi.
            int nDpi = (int)(96.0 * (nZoomPercent / 100.0));
            // Page size in points is converted to pixels at the zoom dpi. A page 600 points wide
            // at 100 % gives 600 × 96 / 72 = 800 pixels; at 115 % (110 dpi) it gives 916 pixels
            // after truncation.
            int nWidthPx = (int)(oMetrics.PageWidth * nDpi / 72.0);
            int nHeightPx = (int)(oMetrics.PageHeight * nDpi / 72.0);

            for (int nPage = 0; nPage <= oBreaks.Count - 1; nPage++)
            {
                // Each page gets its own bitmap covering the full page at this zoom, so all pages
                // share one size.
                Bitmap oBmp = new Bitmap(nWidthPx, nHeightPx);
                // At 72 dpi one pixel is one point, and the transform scales points to the zoom
                // dpi. Mono's libgdiplus places text wrongly on a bitmap with PageUnit = Point.
                oBmp.SetResolution(72, 72);
                Graphics oG = Graphics.FromImage(oBmp);
                oG.ScaleTransform(nDpi / 72f, nDpi / 72f);
                // The row range uses the same rule as OnPrintPage, so preview and print draw
                // identical rows per page. The page number and the page count are passed along
                // with the range.
                int nFrom = oBreaks[nPage];
                int nTo;
                if (nPage < oBreaks.Count - 1)
                {
                    nTo = oBreaks[nPage + 1];
                }
                else
                {
                    nTo = oRows.Count;
                }
                DocumentPainter.DrawPage(oG, oRows, oMetrics, oInvoice, nFrom, nTo, nPage + 1, oBreaks.Count);
                // Only the Graphics is disposed here; the bitmap stays alive in oPageBitmaps until
                // the next rebuild or close.
                oG.Dispose();
                oPageBitmaps.Add(oBmp);
            }

            // The height starts at 20 to cover the 10 pixel top offset used when painting plus a
            // bottom margin. The width adds 60 pixels for the centered page and its shadow. Two
            // pages of 1123 pixels give 20 + 2 × (1123 + 22) = 2310.
            int nTotalHeight = 20;
            int nMaxWidth = nWidthPx + 60;
            for (int nPage = 0; nPage <= oPageBitmaps.Count - 1; nPage++)
            {
                // This step must equal the per-page advance in OnPreviewPaint, which is the bitmap
                // height plus PAGE_GAP. If the two differ, the scroll extent no longer matches where the
                // pages are drawn.
                nTotalHeight = nTotalHeight + nHeightPx + (int)PAGE_GAP;
            }
            oPreviewPanel.AutoScrollMinSize = new Size(nMaxWidth, nTotalHeight);
            oZoomLabel.Text = nZoomPercent.ToString() + " %";
            oPreviewPanel.Invalidate();
        }

        /// <summary>
        /// Paints in panel client coordinates and applies the scroll offset itself, because
        /// AutoScroll does not transform the Paint graphics. Without a document it centers a drop
        /// hint. Otherwise it lays pages out top to bottom and draws each with a shadow and a
        /// border.
        /// </summary>
        private void OnPreviewPaint(object sender, PaintEventArgs e)
        {
            Graphics oG = e.Graphics;
            oG.Clear(oPreviewPanel.BackColor);

            if (oInvoice == null || oPageBitmaps.Count == 0)
            {
                StringFormat oSf = new StringFormat();
                oSf.Alignment = StringAlignment.Center;
                oSf.LineAlignment = StringAlignment.Center;
                Font oHintFont = new Font("Segoe UI", 12f);
                oG.DrawString("Ziehen Sie eine XRechnung (XML, UBL oder CII) in dieses Fenster," + Environment.NewLine + "oder w" + Ux.AE_LO + "hlen Sie Datei > " + Ux.OE_UP + "ffnen...", oHintFont, Brushes.Gray, new RectangleF(0, 0, oPreviewPanel.ClientSize.Width, oPreviewPanel.ClientSize.Height), oSf);
                oHintFont.Dispose();
                oSf.Dispose();
                return;
            }

            // AutoScrollPosition.Y is zero or negative, so scrolling down moves the first page up
            // from its 10 pixel top offset.
            int nY = 10 + oPreviewPanel.AutoScrollPosition.Y;
            SolidBrush oShadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0));
            Pen oBorder = new Pen(Color.FromArgb(180, 180, 180));
            for (int nPage = 0; nPage <= oPageBitmaps.Count - 1; nPage++)
            {
                Bitmap oBmp = oPageBitmaps[nPage];
                // Centers each page horizontally but keeps it at least 10 pixels from the left
                // edge when the panel is narrower than the page.
                int nX = Math.Max(10, (oPreviewPanel.ClientSize.Width - oBmp.Width) / 2);
                // Pages that lie wholly above or below the visible area are skipped. nY still
                // advances past them, so later pages stay in place.
                if (nY + oBmp.Height > 0 && nY < oPreviewPanel.ClientSize.Height)
                {
                    // The shadow is a translucent black rectangle offset 4 pixels right and down.
                    // It is drawn first so the page covers all of it except the offset edge.
                    oG.FillRectangle(oShadow, nX + 4, nY + 4, oBmp.Width, oBmp.Height);
                    oG.DrawImage(oBmp, nX, nY, oBmp.Width, oBmp.Height);
                    // Width and height minus 1 keep the outline inside the bitmap's area, since
                    // DrawRectangle covers one pixel more than the given size.
                    oG.DrawRectangle(oBorder, nX, nY, oBmp.Width - 1, oBmp.Height - 1);
                }
                nY = nY + oBmp.Height + (int)PAGE_GAP;
            }
            oShadow.Dispose();
            oBorder.Dispose();
        }

        /// <summary>
        /// The filter lists XML files first, with an all-files option. The chosen path goes through
        /// LoadFile, which reports parse errors itself.
        /// </summary>
        private void OnOpenClick(object sender, EventArgs e)
        {
            OpenFileDialog oDlg = new OpenFileDialog();
            oDlg.Title = "XRechnung " + Ux.OE_UP + "ffnen";
            oDlg.Filter = "XRechnung XML-Dateien (*.xml)|*.xml|Alle Dateien (*.*)|*.*";
            if (oDlg.ShowDialog(this) == DialogResult.OK)
            {
                LoadFile(oDlg.FileName);
            }
        }

        /// <summary>
        /// Opens the invoice's source file for viewing, first through TryOpenInBrowser (default
        /// browser, then shell handler). Only if both fail does it use XmlViewerForm, shown
        /// modeless and owned by this form. Errors while creating or showing that form are
        /// reported, not thrown.
        /// </summary>
        private void OnShowXmlClick(object sender, EventArgs e)
        {
            if (oInvoice == null || string.IsNullOrEmpty(oInvoice.SourceFileName))
            {
                MessageBox.Show(this, "Bitte zuerst eine XRechnung " + Ux.OE_LO + "ffnen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string cFile = oInvoice.SourceFileName;
            if (TryOpenInBrowser(cFile))
            {
                return;
            }
            try
            {
                XmlViewerForm oForm = new XmlViewerForm(cFile);
                oForm.Show(this);
            }
            catch (Exception oEx)
            {
                MessageBox.Show(this, "XML-Quelle konnte nicht angezeigt werden:" + Environment.NewLine + oEx.Message, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns a one-character string holding the double quote (character code 34). It is used
        /// to wrap paths that may contain spaces and to detect quoted command lines.
        /// </summary>
        private static string Chr34()
        {
            return Convert.ToChar(34).ToString();
        }

        /// <summary>
        /// Returns true as soon as a process starts. The first attempt is the default browser
        /// executable with the quoted file path. If no browser path is found or starting it fails,
        /// the file itself is opened through shell execution, so its associated program handles it.
        /// Returns false only when both attempts fail; the started process is neither awaited nor
        /// checked.
        /// </summary>
        private static bool TryOpenInBrowser(string cFile)
        {
            string cBrowser = GetDefaultBrowserExePath();
            if (!string.IsNullOrEmpty(cBrowser) && File.Exists(cBrowser))
            {
                try
                {
                    System.Diagnostics.ProcessStartInfo oPsi = new System.Diagnostics.ProcessStartInfo();
                    oPsi.FileName = cBrowser;
                    // Quoting keeps a path that contains spaces as a single argument.
                    oPsi.Arguments = Chr34() + cFile + Chr34();
                    oPsi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(oPsi);
                    return true;
                }
                catch
                {
                    // fall through
                }
            }
            try
            {
                System.Diagnostics.ProcessStartInfo oPsi = new System.Diagnostics.ProcessStartInfo();
                oPsi.FileName = cFile;
                oPsi.UseShellExecute = true;
                System.Diagnostics.Process.Start(oPsi);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the current user's default handler ProgId for http links from the registry, then
        /// the open command registered for that ProgId, and reduces that command line to the
        /// executable path. A missing key, a missing value or a registry error gives an empty
        /// string, which makes TryOpenInBrowser fall back to shell execution.
        /// </summary>
        private static string GetDefaultBrowserExePath()
        {
            string cProgId = "";
            try
            {
                Microsoft.Win32.RegistryKey oKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
                if (oKey != null)
                {
                    cProgId = (string)oKey.GetValue("ProgId");
                    oKey.Close();
                }
            }
            catch
            {
                // ignore
            }
            if (string.IsNullOrEmpty(cProgId))
            {
                return "";
            }
            string cCommand = "";
            try
            {
                Microsoft.Win32.RegistryKey oKeyCmd = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(cProgId + @"\shell\open\command");
                if (oKeyCmd != null)
                {
                    // GetValue("") reads the key's default value, which holds the command line.
                    cCommand = (string)oKeyCmd.GetValue("");
                    oKeyCmd.Close();
                }
            }
            catch
            {
                // ignore
            }
            return ExtractExePath(cCommand);
        }

        /// <summary>
        /// Takes the executable from a command line. If the line starts with a quote, it returns
        /// the text up to the next quote; otherwise it returns the text before the first space, or
        /// the whole string if there is none. For "C:\Apps\My Browser\browser.exe" -- "%1" this
        /// gives C:\Apps\My Browser\browser.exe; for browser.exe %1 it gives browser.exe.
        /// </summary>
        private static string ExtractExePath(string cCommand)
        {
            if (string.IsNullOrEmpty(cCommand))
            {
                return "";
            }
            cCommand = cCommand.Trim();
            if (cCommand.StartsWith(Chr34()))
            {
                // The search starts at index 1 to skip the opening quote, so nEnd > 0 means a
                // closing quote exists.
                int nEnd = cCommand.IndexOf(Convert.ToChar(34), 1);
                if (nEnd > 0)
                {
                    return cCommand.Substring(1, nEnd - 1);
                }
            }
            int nSpace = cCommand.IndexOf(Convert.ToChar(32));
            if (nSpace > 0)
            {
                return cCommand.Substring(0, nSpace);
            }
            return cCommand;
        }

        /// <summary>
        /// Sends the source file to the online validator synchronously on the UI thread, showing a
        /// wait cursor, so the window does not respond until the call returns. A failed request is
        /// reported with a hint to check the connection. Otherwise the verdict goes to the status
        /// bar and the returned HTML report is written to a temp file and opened in the browser. If
        /// writing or opening fails, the summary appears in a message box instead.
        /// </summary>
        private void OnOnlineValidateClick(object sender, EventArgs e)
        {
            if (oInvoice == null || string.IsNullOrEmpty(oInvoice.SourceFileName))
            {
                MessageBox.Show(this, "Bitte zuerst eine XRechnung " + Ux.OE_LO + "ffnen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            oStatusLabel.Text = "Wird an den Online-Validator (service-bw.de) " + Ux.UE_LO + "bertragen...";
            this.Cursor = Cursors.WaitCursor;
            OnlineRunResult oRes = OnlineValidator.Validate(oInvoice.SourceFileName);
            this.Cursor = Cursors.Default;

            if (!oRes.Success)
            {
                MessageBox.Show(this, "Online-Validierung fehlgeschlagen:" + Environment.NewLine + oRes.ErrorMessage + Environment.NewLine + Environment.NewLine + "Bitte Internetverbindung pr" + Ux.UE_LO + "fen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                oStatusLabel.Text = "Online-Validierung fehlgeschlagen.";
                return;
            }

            string cSummary;
            if (oRes.Valid)
            {
                cSummary = "Online-Validator (service-bw.de): Rechnung ist formal konform.";
            }
            else
            {
                cSummary = "Online-Validator (service-bw.de): " + oRes.ValidityExplanation;
            }
            oStatusLabel.Text = cSummary;

            try
            {
                // A new GUID per run keeps reports from earlier runs from being overwritten; the
                // files are left in the temp folder.
                string cReportPath = Path.Combine(Path.GetTempPath(), "xREViewer_Online_" + Guid.NewGuid().ToString("N") + ".html");
                File.WriteAllText(cReportPath, oRes.ReportHtml);
                if (!TryOpenInBrowser(cReportPath))
                {
                    MessageBox.Show(this, cSummary, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch
            {
                MessageBox.Show(this, cSummary, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Requires a loaded document and a ready local validator. EnsureKositReady may download
        /// and set it up first after asking the user; when it returns false, this command ends
        /// without further messages. The validator then runs synchronously with a wait cursor. An
        /// HTML report that exists on disk opens in the browser. Otherwise the validator's standard
        /// output and error text are shown, so the user sees why no report was made.
        /// </summary>
        private void OnKositValidateClick(object sender, EventArgs e)
        {
            if (oInvoice == null || string.IsNullOrEmpty(oInvoice.SourceFileName))
            {
                MessageBox.Show(this, "Bitte zuerst eine XRechnung " + Ux.OE_LO + "ffnen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string cJava;
            string cJar;
            string cScenario;
            if (!EnsureKositReady(out cJava, out cJar, out cScenario))
            {
                return;
            }

            oStatusLabel.Text = "KoSIT-Validator wird ausgef" + Ux.UE_LO + "hrt...";
            this.Cursor = Cursors.WaitCursor;
            KositRunResult oRes = KositValidator.Validate(oInvoice.SourceFileName, cJava, cJar, cScenario);
            this.Cursor = Cursors.Default;

            // Started false means the process could not be launched at all, as opposed to running
            // and finding problems.
            if (!oRes.Started)
            {
                MessageBox.Show(this, "KoSIT-Validator konnte nicht gestartet werden:" + Environment.NewLine + oRes.ErrorMessage, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                oStatusLabel.Text = "KoSIT-Validator konnte nicht gestartet werden.";
                return;
            }

            string cSummary;
            if (oRes.IsValid)
            {
                cSummary = "KoSIT-Validator: Rechnung ist g" + Ux.UE_LO + "ltig (keine Beanstandungen).";
            }
            else
            {
                // A failed check is summarised only by the validator's exit code; the details are
                // in the report or output shown below.
                cSummary = "KoSIT-Validator: Pr" + Ux.UE_LO + "fung ergab Beanstandungen (Exitcode " + oRes.ExitCode.ToString() + ").";
            }
            oStatusLabel.Text = cSummary;

            if (!string.IsNullOrEmpty(oRes.ReportHtmlPath) && File.Exists(oRes.ReportHtmlPath))
            {
                if (!TryOpenInBrowser(oRes.ReportHtmlPath))
                {
                    MessageBox.Show(this, cSummary + Environment.NewLine + Environment.NewLine + "Bericht: " + oRes.ReportHtmlPath, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                string cMsg = cSummary + Environment.NewLine + Environment.NewLine + "Es konnte kein HTML-Bericht gefunden werden. Ausgabe des Validators:" + Environment.NewLine + Environment.NewLine;
                if (!string.IsNullOrEmpty(oRes.StdOut))
                {
                    cMsg = cMsg + oRes.StdOut + Environment.NewLine;
                }
                if (!string.IsNullOrEmpty(oRes.StdErr))
                {
                    cMsg = cMsg + Environment.NewLine + "Fehlerausgabe:" + Environment.NewLine + oRes.StdErr;
                }
                MessageBox.Show(this, cMsg, "xREViewer - KoSIT-Validator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows where the runtime, validator and rule files are cached. On Yes it clears that
        /// cache, so the next local validation downloads them again through EnsureKositReady.
        /// </summary>
        private void OnKositConfigureClick(object sender, EventArgs e)
        {
            DialogResult oRes = MessageBox.Show(this,
                "Java-Laufzeitumgebung, KoSIT-Validator und XRechnung-Pr" + Ux.UE_LO + "fregeln sind aktuell unter " + Environment.NewLine +
                KositValidator.BaseDir() + Environment.NewLine + Environment.NewLine +
                "zwischengespeichert. Sollen diese gel" + Ux.OE_LO + "scht werden, damit sie beim n" + Ux.AE_LO + "chsten Aufruf neu (in der jeweils aktuellsten Version) heruntergeladen werden?",
                "KoSIT-Validator konfigurieren",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (oRes == DialogResult.Yes)
            {
                KositValidator.ClearCache();
                MessageBox.Show(this, "Erledigt. Beim n" + Ux.AE_LO + "chsten Aufruf von 'Mit lokalem KoSIT-Validator pr" + Ux.UE_LO + "fen...' wird alles neu heruntergeladen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Supplies the paths of the Java executable, the validator jar and the scenario. When
        /// everything is already set up, it takes them from the validator's Ensure methods without
        /// asking. Otherwise it asks for consent to download, runs the setup dialog modally and
        /// reads the paths from it. Returns false when the user declines or setup does not end with
        /// OK; all three outputs then stay empty strings.
        /// </summary>
        private bool EnsureKositReady(out string cJava, out string cJar, out string cScenario)
        {
            // Out parameters must be assigned on every path, and empty strings are what callers
            // receive when this returns false.
            cJava = "";
            cJar = "";
            cScenario = "";
            if (KositValidator.IsFullySetUp())
            {
                cJava = KositValidator.EnsureJava();
                cJar = KositValidator.EnsureJar();
                cScenario = KositValidator.EnsureScenario();
                return true;
            }

            DialogResult oRes = MessageBox.Show(this,
                "F" + Ux.UE_LO + "r die Pr" + Ux.UE_LO + "fung mit dem amtlichen KoSIT-Validator werden einmalig automatisch heruntergeladen und unter" + Environment.NewLine +
                KositValidator.BaseDir() + Environment.NewLine +
                "gespeichert (insgesamt ca. 55 MB, kein Installer, keine Admin-Rechte n" + Ux.OE_LO + "tig):" + Environment.NewLine + Environment.NewLine +
                "  - eine portable Java-Laufzeitumgebung (Eclipse Temurin JRE, von adoptium.net)" + Environment.NewLine +
                "  - der KoSIT-Validator selbst (von github.com/itplr-kosit/validator)" + Environment.NewLine +
                "  - die amtlichen XRechnung-Pr" + Ux.UE_LO + "fregeln (von github.com/itplr-kosit)" + Environment.NewLine + Environment.NewLine +
                "Jetzt herunterladen und einrichten?",
                "KoSIT-Validator automatisch einrichten",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (oRes != DialogResult.Yes)
            {
                return false;
            }

            KositSetupForm oDlg = new KositSetupForm();
            if (oDlg.ShowDialog(this) != DialogResult.OK)
            {
                MessageBox.Show(this, "Einrichtung fehlgeschlagen:" + Environment.NewLine + oDlg.ErrorMessage, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The dialog is disposed on both paths, but only after its ErrorMessage or path
                // properties have been read.
                oDlg.Dispose();
                return false;
            }
            cJava = oDlg.JavaExePath;
            cJar = oDlg.JarPath;
            cScenario = oDlg.ScenarioPath;
            oDlg.Dispose();
            return true;
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            Close();
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            MessageBox.Show(this, "xREViewer v1.0 (c)2026 Computer-Software Zenvifen GmbH" + Environment.NewLine + "Visualisiert XRechnungen (EN16931) im UBL- oder CII-XML-Format." + Environment.NewLine + Environment.NewLine + "Diese Darstellung ist eine vereinfachte, visuelle Wiedergabe der XML-Datei." + Environment.NewLine + "Ma" + Ux.SZ + "gebend ist ausschlie" + Ux.SZ + "lich die zugrundeliegende XML-Datei.", Ux.UE_UP + "ber xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Ten steps of 15 from the starting value of 100 reach exactly 250, so the check before
        /// adding keeps the upper bound. Each change re-renders all page bitmaps at the new dpi.
        /// </summary>
        private void OnZoomInClick(object sender, EventArgs e)
        {
            if (nZoomPercent < 250)
            {
                nZoomPercent = nZoomPercent + 15;
                RebuildPreviewBitmaps();
            }
        }

        /// <summary>
        /// Four steps of 15 down from 100 reach 40, the lower bound. The value never goes below it
        /// because the check runs before subtracting.
        /// </summary>
        private void OnZoomOutClick(object sender, EventArgs e)
        {
            if (nZoomPercent > 40)
            {
                nZoomPercent = nZoomPercent - 15;
                RebuildPreviewBitmaps();
            }
        }

        /// <summary>
        /// Only file drops get the copy effect; with None, Windows Forms does not raise DragDrop
        /// for this drag.
        /// </summary>
        private void OnFormDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Loads one file per drop: the last dropped name ending in .xml (compared
        /// case-insensitively), or the first name when none does. For a.pdf, b.xml and C.XML, it
        /// loads C.XML. For a.pdf and b.txt, a.pdf goes to LoadFile, whose catch reports any parse
        /// failure.
        /// </summary>
        private void OnFormDragDrop(object sender, DragEventArgs e)
        {
            string[] aFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (aFiles == null || aFiles.Length == 0)
            {
                return;
            }
            string cFile = aFiles[0];
            foreach (string cName in aFiles)
            {
                if (cName.ToUpperInvariant().EndsWith(".XML"))
                {
                    cFile = cName;
                }
            }
            LoadFile(cFile);
        }

        private void OnPrintClick(object sender, EventArgs e)
        {
            if (oInvoice == null)
            {
                MessageBox.Show(this, "Bitte zuerst eine XRechnung " + Ux.OE_LO + "ffnen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Page ranges and selection are disallowed, so each job covers the whole document,
            // which OnPrintPage walks in order. After a PDF export the document's printer is still
            // the PDF driver, so the dialog opens with it preselected.
            PrintDialog oDlg = new PrintDialog();
            oDlg.Document = oPrintDoc;
            oDlg.UseEXDialog = true;
            oDlg.AllowSomePages = false;
            oDlg.AllowSelection = false;
            // PDF export sets PrintToFile on this same document. It is cleared before the dialog,
            // so a normal print writes to a file only when the user chooses it there.
            oPrintDoc.PrinterSettings.PrintToFile = false;
            if (oDlg.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    oPrintDoc.Print();
                }
                catch (Exception oEx)
                {
                    MessageBox.Show(this, "Drucken fehlgeschlagen:" + Environment.NewLine + oEx.Message, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Exports by printing to the Windows PDF printer driver with print-to-file enabled and the
        /// chosen file name as output. The driver must be installed under exactly that name;
        /// otherwise the user is pointed to Print with another PDF printer. The suggested file name
        /// is the source file name with a .pdf extension.
        /// </summary>
        private void OnSaveAsPdfClick(object sender, EventArgs e)
        {
            if (oInvoice == null)
            {
                MessageBox.Show(this, "Bitte zuerst eine XRechnung " + Ux.OE_LO + "ffnen.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            bool bFound = false;
            foreach (string cName in PrinterSettings.InstalledPrinters)
            {
                if (cName == "Microsoft Print to PDF")
                {
                    bFound = true;
                }
            }
            if (!bFound)
            {
                MessageBox.Show(this, "Der Windows-Druckertreiber 'Microsoft Print to PDF' wurde nicht gefunden." + Environment.NewLine + "Bitte aktivieren Sie ihn unter Windows-Einstellungen oder verwenden Sie Datei > Drucken und w" + Ux.AE_LO + "hlen dort einen PDF-Drucker.", "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SaveFileDialog oSave = new SaveFileDialog();
            oSave.Title = "XRechnung als PDF speichern";
            oSave.Filter = "PDF-Dateien (*.pdf)|*.pdf";
            oSave.FileName = Path.GetFileNameWithoutExtension(oInvoice.SourceFileName) + ".pdf";
            if (oSave.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                oPrintDoc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                oPrintDoc.PrinterSettings.PrintToFile = true;
                oPrintDoc.PrinterSettings.PrintFileName = oSave.FileName;
                // A4 is applied again after switching printers, because the paper size list and
                // the A4 entry chosen from it come from the selected printer.
                ApplyA4Layout(oPrintDoc);
                oPrintDoc.Print();
                // Success is reported once Print returns; the printer settings remain on the PDF
                // driver afterwards.
                oStatusLabel.Text = "Als PDF gespeichert: " + oSave.FileName;
            }
            catch (Exception oEx)
            {
                MessageBox.Show(this, "PDF-Export fehlgeschlagen:" + Environment.NewLine + oEx.Message, "xREViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs at the start of each print job, so repeated prints and exports begin again at page
        /// 0. Without the reset, a second job would index past the last break.
        /// </summary>
        private void OnBeginPrint(object sender, PrintEventArgs e)
        {
            nPrintPageIdx = 0;
        }

        /// <summary>
        /// Draws one page per call, using the same row ranges as the preview, and sets HasMorePages
        /// until the page index reaches the break count. With three breaks, the calls draw pages 1,
        /// 2 and 3, and the third call sets HasMorePages to false.
        /// </summary>
        private void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            // Points make the painter's coordinates print at their physical size, whatever the
            // printer resolution.
            e.Graphics.PageUnit = GraphicsUnit.Point;
            int nFrom = oBreaks[nPrintPageIdx];
            int nTo;
            if (nPrintPageIdx < oBreaks.Count - 1)
            {
                nTo = oBreaks[nPrintPageIdx + 1];
            }
            else
            {
                nTo = oRows.Count;
            }
            DocumentPainter.DrawPage(e.Graphics, oRows, oMetrics, oInvoice, nFrom, nTo, nPrintPageIdx + 1, oBreaks.Count);
            nPrintPageIdx = nPrintPageIdx + 1;
            e.HasMorePages = (nPrintPageIdx < oBreaks.Count);
        }
    }
}
