/*
 * Tests MainForm after its constructor loads ubl-invoice.xml. Private handlers and fields are
 * reached through TestSupport.Call and TestSupport.Field by reflection instead of through clicks.
 * The tests cover closing the file, the zoom limits, the rendered first preview page, the fallback
 * XML viewer and the print loop. Each form is disposed by a using block; the XML test also
 * disposes the owned viewer it finds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Xunit;

namespace XReViewer.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Gives each test a fresh form with the sample UBL invoice already loaded.
        /// </summary>
        private static MainForm LoadedForm()
        {
            return new MainForm(TestSupport.DataFile("ubl-invoice.xml"));
        }

        [Fact]
        public void CloseEmptiesTheWindow()
        {
            using (MainForm oForm = LoadedForm())
            {
                // Closing must drop the invoice and page bitmaps, reset the status text and
                // disable printing.
                TestSupport.Call(oForm, "OnCloseClick", oForm, EventArgs.Empty);
                Assert.Null(TestSupport.Field<Invoice>(oForm, "oInvoice"));
                Assert.Empty(TestSupport.Field<List<Bitmap>>(oForm, "oPageBitmaps"));
                Assert.StartsWith("Keine Datei geladen.", TestSupport.Field<ToolStripStatusLabel>(oForm, "oStatusLabel").Text);
                Assert.False(TestSupport.Field<ToolStripButton>(oForm, "oBtnPrint").Enabled);
            }
        }

        [Fact]
        public void ZoomStopsAt250And40()
        {
            using (MainForm oForm = LoadedForm())
            {
                // Width before any zoom step, used as the reference for both limits.
                int nWidth100 = TestSupport.Field<List<Bitmap>>(oForm, "oPageBitmaps")[0].Width;
                // Twenty clicks each way are more than enough to reach either limit, so the
                // asserts check the clamping rather than the step size.
                for (int i = 0; i < 20; i++)
                {
                    TestSupport.Call(oForm, "OnZoomInClick", oForm, EventArgs.Empty);
                }
                Assert.Equal(250, TestSupport.Field<int>(oForm, "nZoomPercent"));
                Assert.Equal("250 %", TestSupport.Field<ToolStripStatusLabel>(oForm, "oZoomLabel").Text);
                // Bitmaps are rebuilt on zoom: at 250 % the page must be over twice the starting
                // width, and at 40 % under half of it.
                Assert.True(TestSupport.Field<List<Bitmap>>(oForm, "oPageBitmaps")[0].Width > nWidth100 * 2);
                for (int i = 0; i < 20; i++)
                {
                    TestSupport.Call(oForm, "OnZoomOutClick", oForm, EventArgs.Empty);
                }
                Assert.Equal(40, TestSupport.Field<int>(oForm, "nZoomPercent"));
                Assert.True(TestSupport.Field<List<Bitmap>>(oForm, "oPageBitmaps")[0].Width < nWidth100 / 2);
            }
        }

        [Fact]
        public void PreviewPageShowsTheTitleText()
        {
            using (MainForm oForm = LoadedForm())
            {
                Bitmap oPage = TestSupport.Field<List<Bitmap>>(oForm, "oPageBitmaps")[0];
                PageMetrics oMetrics = new PageMetrics();
                // Maps PageMetrics units, taken as points, to pixels at 96 dpi, so 72 units become
                // 96 px.
                float nScale = 96f / 72f;
                int nDark = 0;
                // Band des Haupttitels: unter der Kopfzeile, am linken Rand.
                for (int nY = (int)(oMetrics.ContentTop * nScale); nY < (int)((oMetrics.ContentTop + 20) * nScale); nY++)
                {
                    // The scanned band is 20 units tall and 200 wide, which at 96/72 is about 26
                    // by 266 px, roughly 7,000 pixels.
                    for (int nX = (int)(oMetrics.MarginLeft * nScale); nX < (int)((oMetrics.MarginLeft + 200) * nScale); nX++)
                    {
                        Color oC = oPage.GetPixel(nX, nY);
                        // A pixel counts as dark only if all three channels are below 100, so
                        // light fills and faint anti-aliasing are ignored.
                        if (oC.R < 100 && oC.G < 100 && oC.B < 100)
                        {
                            nDark++;
                        }
                    }
                }
                // More than 200 dark pixels shows text was drawn there; the count goes into the
                // message to help diagnose a failure.
                Assert.True(nDark > 200, "dunkle Pixel im Titelband: " + nDark);
            }
        }

        [Fact]
        public void ShowXmlFallsBackToTheIndentedViewer()
        {
            // Hier startet kein Browser (kein Programm fuer die Shell), daher greift XmlViewerForm.
            using (MainForm oForm = LoadedForm())
            {
                // The viewer opens as an owned form, so it is found through OwnedForms, and its
                // private text box is then read.
                TestSupport.Call(oForm, "OnShowXmlClick", oForm, EventArgs.Empty);
                Form oViewer = Array.Find(oForm.OwnedForms, o => o is XmlViewerForm);
                Assert.NotNull(oViewer);
                string cText = TestSupport.Field<TextBox>(oViewer, "oTextBox").Text;
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", cText);
                // A line break followed by two spaces before the ID element shows the XML was
                // re-indented.
                Assert.Contains(Environment.NewLine + "  <cbc:ID>RE-2026-0815</cbc:ID>", cText);
                // The viewer is not covered by the using block, so it is disposed here.
                oViewer.Dispose();
            }
        }

        [Fact]
        public void PrintingDrawsEveryPageOnce()
        {
            using (MainForm oForm = LoadedForm())
            using (Bitmap oBmp = new Bitmap(600, 850))
            using (Graphics oG = Graphics.FromImage(oBmp))
            {
                // The number of page breaks is taken as the expected page count.
                int nPages = TestSupport.Field<List<int>>(oForm, "oBreaks").Count;
                // Called first, as PrintDocument would, so the page index starts from the
                // beginning.
                TestSupport.Call(oForm, "OnBeginPrint", oForm, new PrintEventArgs());
                List<bool> oMore = new List<bool>();
                bool bMore = true;
                // Repeats until HasMorePages turns false. Allowing at most nPages + 1 calls stops
                // a handler that never ends, and the count assert then fails.
                while (bMore && oMore.Count <= nPages)
                {
                    // The same bitmap-backed Graphics is reused for every page, because only the
                    // returned flag and index are checked.
                    PrintPageEventArgs oArgs = new PrintPageEventArgs(oG, new Rectangle(0, 0, 595, 842), new Rectangle(0, 0, 595, 842), null);
                    TestSupport.Call(oForm, "OnPrintPage", oForm, oArgs);
                    bMore = oArgs.HasMorePages;
                    oMore.Add(bMore);
                }
                Assert.Equal(nPages, oMore.Count);
                // Since the loop stops at the first false, a matching count plus a false last
                // entry means the end was signalled exactly on the last page.
                Assert.False(oMore[nPages - 1]);
                // The index must advance once per printed page.
                Assert.Equal(nPages, TestSupport.Field<int>(oForm, "nPrintPageIdx"));
            }
        }
    }
}
