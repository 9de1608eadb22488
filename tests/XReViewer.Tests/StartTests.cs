/*
 * Tests the start path: how command-line arguments become the initial file name, and how MainForm
 * handles a given, missing or dropped file.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace XReViewer.Tests
{
    public class StartTests
    {
        [Fact]
        public void ResolveInitialFileTakesNoneOneOrJoinedParts()
        {
            string cFile = TestSupport.DataFile("ubl-invoice.xml");
            // No arguments give "". One argument is returned as is, even if the file does not
            // exist. Several arguments are joined with spaces, so "/tmp/Meine" and "Rechnung.xml"
            // become "/tmp/Meine Rechnung.xml". An existing first file is taken alone instead.
            Assert.Equal("", Functions.ResolveInitialFile(new string[0]));
            Assert.Equal("C:\\Rechnungen\\fehlt.xml", Functions.ResolveInitialFile(new string[] { "C:\\Rechnungen\\fehlt.xml" }));
            Assert.Equal("/tmp/Meine Rechnung.xml", Functions.ResolveInitialFile(new string[] { "/tmp/Meine", "Rechnung.xml" }));
            Assert.Equal(cFile, Functions.ResolveInitialFile(new string[] { cFile, "zweite.xml" }));
        }

        [Fact]
        public void MainFormLoadsTheStartFile()
        {
            using (MainForm oForm = new MainForm(TestSupport.DataFile("ubl-invoice.xml")))
            {
                ToolStripStatusLabel oStatus = TestSupport.Field<ToolStripStatusLabel>(oForm, "oStatusLabel");
                int nPages = TestSupport.Field<System.Collections.Generic.List<int>>(oForm, "oBreaks").Count;
                Assert.StartsWith("xREViewer - ubl-invoice.xml", oForm.Text);
                // The status line is built from file name, format, invoice number and page count,
                // separated by three-space bars.
                Assert.Equal("ubl-invoice.xml   |   Format: UBL   |   Rechnung RE-2026-0815   |   " + nPages + " Seite(n)", oStatus.Text);
                // The sample invoice must span several pages for the page count to be meaningful.
                Assert.True(nPages > 1);
            }
        }

        [Fact]
        public void MissingStartFileLeavesTheWindowEmpty()
        {
            using (MainForm oForm = new MainForm(Path.Combine(Path.GetTempPath(), "gibt-es-nicht.xml")))
            {
                // A missing start file must leave the form empty without the constructor throwing.
                Assert.Null(TestSupport.Field<Invoice>(oForm, "oInvoice"));
            }
        }

        [Fact]
        public void DroppedFilesLoadTheLastXml()
        {
            using (MainForm oForm = new MainForm(""))
            {
                // Two XML files and a text file are dropped; the result must be the later XML,
                // cii-invoice.xml, so the .txt is skipped.
                DataObject oData = new DataObject(DataFormats.FileDrop, new string[] { TestSupport.DataFile("ubl-invoice.xml"), TestSupport.DataFile("cii-invoice.xml"), "notiz.txt" });
                TestSupport.Call(oForm, "OnFormDragDrop", oForm, new DragEventArgs(oData, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal("CII-2026-42", TestSupport.Field<Invoice>(oForm, "oInvoice").InvoiceNumber);
            }
        }
    }
}
