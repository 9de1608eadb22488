// DocumentPainter.cs -- measuring and painting <see cref="Row"/> values for
// the PDF preview and the PDF export.
//
// Measure(g,row,w) gives a row's height; Draw(g,row,x,y,w,h) paints it.
// Both the on-screen canvas and the exported PDF pages call into this
// single painter, so the preview and the exported PDF always look identical.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace XReViewer {

    /// <summary>
    /// Stateless painter: every method takes the Graphics to measure or paint with, plus the rows
    /// and page metrics it needs. Both Paginate and DrawPage take row heights from Measure, so the
    /// slices that Paginate picks fit the space DrawPage fills.
    /// </summary>
    public static class DocumentPainter {

        // -------------------------------------------------------------------
        //  Layout constants
        // -------------------------------------------------------------------
        private const float LABEL_RATIO = 0.32f;     // ~32% for row labels
        /// <summary>
        /// Lower clamp for the label column. For example, a 300-wide content area gives 96 from the
        /// ratio, which is raised to 105.
        /// </summary>
        private const float LABEL_MIN   = 105f;
        /// <summary>
        /// Upper clamp for the label column. For example, a 700-wide content area gives 224 from
        /// the ratio, which is capped to 190.
        /// </summary>
        private const float LABEL_MAX   = 190f;
        private const float ROW_PAD_V   = 5f;        // vertical text padding inside a row
        private const float ROW_PAD_H   = 8f;        // horizontal text padding inside a row
        private const float ROW_GAP     = 3f;        // vertical breathing room between rows
        /// <summary>
        /// Floor for field and table rows, so a short or empty value still gets a row of at least
        /// this height before any ROW_GAP is added.
        /// </summary>
        private const float ROW_MIN_H   = 21f;

        // -------------------------------------------------------------------
        //  Fonts
        // -------------------------------------------------------------------
        public static Font FontMainTitle() { return new Font(Theme.FontFamilyName, 16f, FontStyle.Bold); }
        /// <summary>
        /// Each font accessor returns a new Font on every call, so Measure and Draw build their
        /// fonts freshly for each row they handle.
        /// </summary>
        public static Font FontSectionTitle() { return new Font(Theme.FontFamilyName, 11.5f, FontStyle.Bold); }
        public static Font FontSubTitle() { return new Font(Theme.FontFamilyName, 9.3f, FontStyle.Bold); }
        public static Font FontFieldLabel() { return new Font(Theme.FontFamilyName, 9f, FontStyle.Regular); }
        public static Font FontFieldValue() { return new Font(Theme.FontFamilyName, 9f, FontStyle.Regular); }
        public static Font FontValidationStatus() { return new Font(Theme.FontFamilyName, 10f, FontStyle.Bold); }
        public static Font FontNote() { return new Font(Theme.FontFamilyName, 8.6f, FontStyle.Regular); }
        public static Font FontTableHeader() { return new Font(Theme.FontFamilyName, 8.6f, FontStyle.Bold); }
        public static Font FontTableCell() { return new Font(Theme.FontFamilyName, 8.6f, FontStyle.Regular); }
        public static Font FontHeaderBrand() { return new Font(Theme.FontFamilyName, 15f, FontStyle.Bold); }
        public static Font FontHeaderRef() { return new Font(Theme.FontFamilyName, 9f, FontStyle.Bold); }
        public static Font FontHeaderSub() { return new Font(Theme.FontFamilyName, 7.6f, FontStyle.Italic); }
        public static Font FontFooter() { return new Font(Theme.FontFamilyName, 7.6f, FontStyle.Regular); }

        // -------------------------------------------------------------------
        //  Internal helpers
        // -------------------------------------------------------------------
        private static float LabelWidth(float nContentWidth) {
            // Example: a 500-wide content area gives 500 × 0.32 = 160, which lies inside the clamp
            // range and is kept.
            float nW = nContentWidth * LABEL_RATIO;
            if (nW < LABEL_MIN) { nW = LABEL_MIN; }
            if (nW > LABEL_MAX) { nW = LABEL_MAX; }
            return nW;
        }

        /// <summary>
        /// Splits the content width into five table columns whose ratios add up to 1.0. A 500-wide
        /// area gives 65, 65, 95, 95 and 180. Measure and Draw both call this, so cell wrapping and
        /// grid lines line up.
        /// </summary>
        private static float[] TableColWidths(float nContentWidth) {
            float[] aRatios = new float[]{0.13f, 0.13f, 0.19f, 0.19f, 0.36f};
            float[] aWidths = new float[5];
            for (int i = 0; i <= 4; i++) {
                aWidths[i] = nContentWidth * aRatios[i];
            }
            return aWidths;
        }

        private static float LineHeight(Graphics g, Font oFont) {
            // Measuring "Ag" gives one text line's height including ascender and descender.
            // ExpandRow divides available height by this value to count how many lines fit.
            return g.MeasureString("Ag", oFont).Height;
        }

        // Word-wrap text that already contains explicit line breaks, into lines
        // no wider than nMaxWidth.
        private static List<string> WrapLines(Graphics g, string cText, Font oFont, float nMaxWidth) {
            List<string> aLines = new List<string>();
            if (string.IsNullOrEmpty(cText)) { return aLines; }
            // Carriage returns are dropped first, so CRLF and bare LF both split on the LF alone.
            // An empty part between two line feeds becomes an empty line, which keeps blank lines.
            string[] aParts = cText.Replace(Convert.ToChar(13).ToString(), "")
                .Split(new char[]{Convert.ToChar(10)});
            foreach (string cPart in aParts) {
                // Splitting on single spaces turns runs of spaces into empty words. Joining them
                // back with " " keeps the original spacing.
                string[] aWords = cPart.Split(new char[]{Convert.ToChar(32)});
                string cCur = "";
                foreach (string cWord in aWords) {
                    string cTry;
                    if (cCur.Length == 0) {
                        cTry = cWord;
                    } else {
                        cTry = cCur + " " + cWord;
                    }
                    SizeF oSize = g.MeasureString(cTry, oFont);
                    // The cCur.Length check keeps a single word wider than nMaxWidth on a line of
                    // its own. Such a line still overflows the width instead of being broken
                    // inside the word.
                    if (oSize.Width > nMaxWidth && cCur.Length > 0) {
                        aLines.Add(cCur);
                        cCur = cWord;
                    } else {
                        cCur = cTry;
                    }
                }
                // The last partial line of each part is added even when empty, so every explicit
                // line break yields at least one line.
                aLines.Add(cCur);
            }
            return aLines;
        }

        // Break one oversized logical row into a list of fitting physical rows.
        // Only field rows (long free text such as the Seller address) and note
        // text can be split.
        private static List<Row> ExpandRow(Graphics g, Row oRow, PageMetrics oMetrics) {
            // Returns the original row unchanged, in a one-item list, when it already fits or is
            // of a kind that is not split. ExpandRows therefore only replaces rows that need
            // splitting.
            List<Row> aRows = new List<Row>();

            if (oRow.Kind == RowKind.FieldRow) {
                float nLabW = LabelWidth(oMetrics.ContentWidth);
                // This width subtracts the gap after the value cell and the padding on both sides
                // of the value rectangle, matching the value rectangle that Draw and Measure use, so
                // the lines wrapped here are the ones that get painted.
                float nValW = oMetrics.ContentWidth - nLabW - ROW_PAD_H * 3f;
                // The Font from FontFieldValue here and in WrapLines is the same family and size
                // that Measure and Draw use for the value, so line counts agree with the painted
                // text.
                float nLineH = LineHeight(g, FontFieldValue());
                // Available value height is the content height minus the top and bottom padding
                // (10), the row gap (3) and a further 6.
                float nMaxVal = oMetrics.ContentHeight - ROW_PAD_V * 2f - ROW_GAP - 6f;
                // Truncation rounds down to whole lines. Example: ContentHeight 700 gives 700 − 19
                // = 681; with a 14-high line, 681 / 14 = 48.6, so 48 lines fit.
                int nMaxLines = (int)(nMaxVal / nLineH);
                // Guarantees progress in the loop below even when the page is shorter than one
                // line; otherwise nTake would be 0 and the loop would never end.
                if (nMaxLines < 1) { nMaxLines = 1; }
                List<string> aWrapped = WrapLines(g, oRow.Value, FontFieldValue(), nValW);
                if (aWrapped.Count <= nMaxLines) {
                    aRows.Add(oRow);
                    return aRows;
                }
                int nPos = 0;
                while (nPos < aWrapped.Count) {
                    // Each pass takes up to nMaxLines lines. Example: 100 wrapped lines with a
                    // limit of 48 give chunks of 48, 48 and 4, so three rows.
                    int nTake = Math.Min(nMaxLines, aWrapped.Count - nPos);
                    List<string> aChunk = new List<string>();
                    for (int i = nPos; i <= nPos + nTake - 1; i++) {
                        aChunk.Add(aWrapped[i]);
                    }
                    Row oNew = new Row();
                    oNew.Kind = RowKind.FieldRow;
                    if (nPos == 0) {
                        oNew.Label = oRow.Label;  // continuation rows keep their label blank
                    } else {
                        oNew.Label = "";
                    }
                    // Chunks are rejoined with line breaks. When Measure and Draw re-wrap this
                    // text at the same width, it breaks at the same places.
                    oNew.Value = string.Join(Environment.NewLine, aChunk.ToArray());
                    // Copying the severity keeps the tinted value background on every continuation
                    // row, not just the first.
                    oNew.IssueSeverity = oRow.IssueSeverity;
                    aRows.Add(oNew);
                    nPos += nTake;
                }
                return aRows;
            }

            if (oRow.Kind == RowKind.NoteText) {
                float nNoteLineH = LineHeight(g, FontNote());
                // Reserves 8 units of the content height; Measure adds 4 to a note's text height.
                float nAvail = oMetrics.ContentHeight - 8f;
                int nMaxLines = (int)(nAvail / nNoteLineH);
                if (nMaxLines < 1) { nMaxLines = 1; }
                // Notes wrap across the full content width, the same width Measure and Draw give
                // NoteText rows.
                List<string> aWrapped = WrapLines(g, oRow.Caption, FontNote(), oMetrics.ContentWidth);
                if (aWrapped.Count <= nMaxLines) {
                    aRows.Add(oRow);
                    return aRows;
                }
                int nPos = 0;
                while (nPos < aWrapped.Count) {
                    int nTake = Math.Min(nMaxLines, aWrapped.Count - nPos);
                    List<string> aChunk = new List<string>();
                    for (int i = nPos; i <= nPos + nTake - 1; i++) {
                        aChunk.Add(aWrapped[i]);
                    }
                    Row oNew = new Row();
                    oNew.Kind = RowKind.NoteText;
                    // Continuation rows carry only the caption; no other field of the original
                    // note row is copied.
                    oNew.Caption = string.Join(Environment.NewLine, aChunk.ToArray());
                    aRows.Add(oNew);
                    nPos += nTake;
                }
                return aRows;
            }

            // other rows (titles, table header/data, validation status) are not split
            aRows.Add(oRow);
            return aRows;
        }

        // Expand every row so none is taller than one full content area.
        public static List<Row> ExpandRows(Graphics g, List<Row> oRows, PageMetrics oMetrics) {
            List<Row> aResult = new List<Row>();
            foreach (Row oRow in oRows) {
                aResult.AddRange(ExpandRow(g, oRow, oMetrics));
            }
            return aResult;
        }

        // -------------------------------------------------------------------
        //  Measure one row's height
        // -------------------------------------------------------------------
        public static float Measure(Graphics g, Row oRow, float nWidth) {
            SizeF oSize;
            switch (oRow.Kind) {
                case RowKind.MainTitle:
                    oSize = g.MeasureString(oRow.Caption, FontMainTitle(), (int)nWidth);
                    // The extra 14 is space below the title text. SectionTitle adds 8, which also
                    // holds the underline Draw paints 2 units above the row bottom.
                    return oSize.Height + 14f;
                case RowKind.SectionTitle:
                    oSize = g.MeasureString(oRow.Caption, FontSectionTitle(), (int)nWidth);
                    return oSize.Height + 8f;
                case RowKind.SubTitle:
                    oSize = g.MeasureString(oRow.Caption, FontSubTitle(), (int)nWidth);
                    return oSize.Height + 4f;
                case RowKind.ValidationStatus:
                    oSize = g.MeasureString(oRow.Caption, FontValidationStatus(),
                        (int)(nWidth - ROW_PAD_H * 2f));
                    // Text height plus padding on both sides (10) plus two row gaps (6). Draw
                    // fills and outlines the whole height.
                    return oSize.Height + ROW_PAD_V * 2f + ROW_GAP * 2f;
                case RowKind.FieldRow: {
                        float nLabW = LabelWidth(nWidth);
                        // The value column is the width left after the label and one gap of
                        // ROW_PAD_H. The text inside it is narrowed by padding on both sides, as
                        // in Draw.
                        float nValW = nWidth - nLabW - ROW_PAD_H;
                        oSize = g.MeasureString(oRow.Label, FontFieldLabel(), (int)(nLabW - ROW_PAD_H));
                        float nH1 = oSize.Height;
                        oSize = g.MeasureString(oRow.Value, FontFieldValue(), (int)(nValW - ROW_PAD_H * 2f));
                        float nH2 = oSize.Height;
                        // The taller of label and value sets the row. Example: a 14-high label and
                        // a 42-high value give 42 + 10 = 52, then 55 with the gap.
                        float nH = Math.Max(nH1, nH2) + ROW_PAD_V * 2f;
                        // Example: both texts 9 high give 19, raised to 21, and the returned
                        // height is 24.
                        if (nH < ROW_MIN_H) { nH = ROW_MIN_H; }
                        // ROW_GAP is added after the minimum is applied. Draw leaves this gap
                        // unpainted below the value background.
                        return nH + ROW_GAP;
                    }
                case RowKind.NoteText:
                    oSize = g.MeasureString(oRow.Caption, FontNote(), (int)nWidth);
                    return oSize.Height + 4f;
                case RowKind.Divider:
                    return 10f;
                case RowKind.Spacer:
                    // A spacer's height comes from the row itself.
                    return oRow.GapSize;
                case RowKind.TableHeader:
                case RowKind.TableRow: {
                        // The tallest of the five cells decides the row height. Cells must hold at
                        // least five entries, since indices 0 to 4 are read.
                        float[] aCols = TableColWidths(nWidth);
                        float nMaxH = 0f;
                        for (int i = 0; i <= 4; i++) {
                            Font oFont;
                            if (oRow.Kind == RowKind.TableHeader) {
                                oFont = FontTableHeader();
                            } else {
                                oFont = FontTableCell();
                            }
                            oSize = g.MeasureString(oRow.Cells[i], oFont, (int)(aCols[i] - ROW_PAD_H * 2f));
                            if (oSize.Height > nMaxH) { nMaxH = oSize.Height; }
                        }
                        nMaxH = nMaxH + ROW_PAD_V * 2f;
                        if (nMaxH < ROW_MIN_H) { nMaxH = ROW_MIN_H; }
                        // Table rows add no ROW_GAP, so consecutive table rows share border lines
                        // with no space between them.
                        return nMaxH;
                    }
                default:
                    // Kinds without a case take no space here, and Draw paints nothing for them.
                    return 0f;
            }
        }

        // -------------------------------------------------------------------
        //  Paint one row -- called by both the on-screen preview canvas and
        //  the PDF export, so the two stay identical.
        // -------------------------------------------------------------------
        public static void Draw(Graphics g, Row oRow, float nX, float nY, float nWidth, float nHeight) {
            // These shared brushes and the pen are created once per call and disposed at the end.
            // The severity-specific brushes in some cases are created inside those cases.
            SolidBrush oText = new SolidBrush(Theme.ColorText);
            SolidBrush oMuted = new SolidBrush(Theme.ColorMuted);
            SolidBrush oBrand = new SolidBrush(Theme.ColorBrand);
            SolidBrush oFieldBack = new SolidBrush(Theme.ColorFieldBack);
            SolidBrush oTableHead = new SolidBrush(Theme.ColorTableHead);
            Pen oLinePen = new Pen(Theme.ColorLine, 0.75f);

            switch (oRow.Kind) {
                case RowKind.MainTitle:
                    g.DrawString(oRow.Caption, FontMainTitle(), oText,
                        new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.SectionTitle:
                    g.DrawString(oRow.Caption, FontSectionTitle(), oBrand,
                        new RectangleF(nX, nY, nWidth, nHeight));
                    // underline below the section title
                    g.DrawLine(oLinePen, nX, nY + nHeight - 2f, nX + nWidth, nY + nHeight - 2f);
                    break;
                case RowKind.SubTitle:
                    g.DrawString(oRow.Caption, FontSubTitle(), oText,
                        new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.ValidationStatus:
                    Color cBack, cTextC;
                    // Severity 2 and 1 each select their own background and text colour pair. Any
                    // other value, including 0 or negative, falls through to the third pair.
                    if (oRow.IssueSeverity == 2) {
                        cBack = Color.FromArgb(255, 253, 231, 231);
                        cTextC = Color.FromArgb(255, 170, 30, 30);
                    } else if (oRow.IssueSeverity == 1) {
                        cBack = Color.FromArgb(255, 255, 244, 214);
                        cTextC = Color.FromArgb(255, 150, 100, 0);
                    } else {
                        cBack = Color.FromArgb(255, 229, 247, 235);
                        cTextC = Color.FromArgb(255, 30, 120, 60);
                    }
                    g.FillRectangle(new SolidBrush(cBack), nX, nY, nWidth, nHeight);
                    g.DrawRectangle(new Pen(cTextC, 1f), nX, nY, nWidth, nHeight);
                    g.DrawString(oRow.Caption, FontValidationStatus(),
                        new SolidBrush(cTextC),
                        new RectangleF(nX + ROW_PAD_H, nY + ROW_PAD_V, nWidth - ROW_PAD_H * 2f, nHeight - ROW_PAD_V * 2f));
                    break;
                case RowKind.FieldRow: {
                        SolidBrush oValBack;
                        // The value background is tinted per severity with the same 2/1/other
                        // split as the status box. Other values use the theme's field background.
                        if (oRow.IssueSeverity == 2) {
                            oValBack = new SolidBrush(Color.FromArgb(255, 253, 235, 235));
                        } else if (oRow.IssueSeverity == 1) {
                            oValBack = new SolidBrush(Color.FromArgb(255, 255, 247, 225));
                        } else {
                            oValBack = oFieldBack;
                        }
                        float nLabW = LabelWidth(nWidth);
                        float nValW = nWidth - nLabW - ROW_PAD_H;
                        // value cell background, tinted by issue severity
                        g.FillRectangle(oValBack, nX + nLabW, nY,
                            nValW, nHeight - ROW_GAP);
                        // Label and value rectangles both leave ROW_PAD_V at top and bottom within
                        // the height minus ROW_GAP. These are the same dimensions Measure used, so
                        // wrapped text fits.
                        RectangleF oLabRect = new RectangleF(nX,
                            nY + ROW_PAD_V, nLabW - ROW_PAD_H, nHeight - ROW_GAP - ROW_PAD_V * 2f);
                        RectangleF oValRect = new RectangleF(nX + nLabW + ROW_PAD_H,
                            nY + ROW_PAD_V, nValW - ROW_PAD_H * 2f, nHeight - ROW_GAP - ROW_PAD_V * 2f);
                        g.DrawString(oRow.Label, FontFieldLabel(), oMuted, oLabRect);
                        g.DrawString(oRow.Value, FontFieldValue(), oText, oValRect);
                        break;
                    }
                case RowKind.NoteText:
                    g.DrawString(oRow.Caption, FontNote(), oText,
                        new RectangleF(nX, nY, nWidth, nHeight));
                    break;
                case RowKind.Divider:
                    // The line sits at the middle of the 10-unit divider height from Measure.
                    g.DrawLine(oLinePen, nX, nY + nHeight / 2f, nX + nWidth, nY + nHeight / 2f);
                    break;
                case RowKind.Spacer:
                    // nothing to paint, just empty space
                    break;
                case RowKind.TableHeader:
                case RowKind.TableRow: {
                        float[] aCols = TableColWidths(nWidth);
                        if (oRow.Kind == RowKind.TableHeader) {
                            g.FillRectangle(oTableHead, nX, nY, nWidth, nHeight);
                        }
                        // grid: simple rectangle and vertical lines
                        g.DrawRectangle(oLinePen, nX, nY, nWidth, nHeight);
                        float nCol = nX;
                        for (int i = 0; i <= 4; i++) {
                            if (i > 0) {
                                g.DrawLine(oLinePen, nCol, nY, nCol, nY + nHeight);
                            }
                            Font oFont;
                            if (oRow.Kind == RowKind.TableHeader) {
                                oFont = FontTableHeader();
                            } else {
                                oFont = FontTableCell();
                            }
                            g.DrawString(oRow.Cells[i], oFont, oText,
                                new RectangleF(nCol + ROW_PAD_H, nY + ROW_PAD_V,
                                    aCols[i] - ROW_PAD_H * 2f, nHeight - ROW_PAD_V * 2f));
                            // nCol advances by each column width, so it lands on the next column's
                            // left edge for both the grid line and the cell text.
                            nCol = nCol + aCols[i];
                        }
                        break;
                    }
            }
            oText.Dispose(); oMuted.Dispose(); oBrand.Dispose();
            oFieldBack.Dispose(); oTableHead.Dispose(); oLinePen.Dispose();
        }

        // -------------------------------------------------------------------
        //  Page chrome: header band + footer (Seite x von y)
        // -------------------------------------------------------------------
        public static void DrawHeader(Graphics g, PageMetrics oMetrics, Invoice oInv) {
            SolidBrush oBrand = new SolidBrush(Theme.ColorBrand);
            SolidBrush oText = new SolidBrush(Theme.ColorText);
            SolidBrush oMuted = new SolidBrush(Theme.ColorMuted);
            Pen oLinePen = new Pen(Theme.ColorLine, 1f);

            // The kind label opens the large heading, the right-aligned reference line and, in
            // DrawFooter, the footer text.
            string cKind = InvoiceLayoutBuilder.KindLabel(oInv);
            float nY = oMetrics.MarginTop;

            // A 16 × 16 dot at the left margin. The heading starts 22 units to its right, shifted
            // 3 units up against the dot.
            g.FillEllipse(oBrand, oMetrics.MarginLeft, nY + 3f, 16f, 16f);
            g.DrawString(cKind.ToUpper(), FontHeaderBrand(), oBrand,
                oMetrics.MarginLeft + 22f, nY - 3f);

            // The reference joins kind, invoice number, "vom" and issue date, and is right-aligned
            // within the content width by the Far alignment below.
            string cRef = cKind + " " + oInv.InvoiceNumber + " vom " + oInv.IssueDate;
            StringFormat oFmt = new StringFormat();
            oFmt.Alignment = StringAlignment.Far;
            g.DrawString(cRef, FontHeaderRef(), oText,
                new RectangleF(oMetrics.MarginLeft, nY, oMetrics.ContentWidth, 14f), oFmt);
            g.DrawString("(Bildliche Darstellung der E-Rechnung)", FontHeaderSub(), oMuted,
                new RectangleF(oMetrics.MarginLeft, nY + 13f, oMetrics.ContentWidth, 12f), oFmt);

            // The separator sits 6 units above the end of the header band and spans from the left
            // margin to the page width minus the right margin.
            g.DrawLine(oLinePen,
                oMetrics.MarginLeft,
                nY + oMetrics.HeaderHeight - 6f,
                oMetrics.PageWidth - oMetrics.MarginRight,
                nY + oMetrics.HeaderHeight - 6f);
            oBrand.Dispose(); oText.Dispose(); oMuted.Dispose(); oLinePen.Dispose(); oFmt.Dispose();
        }

        public static void DrawFooter(Graphics g, PageMetrics oMetrics, Invoice oInv, int nPageNo, int nPageCount) {
            SolidBrush oMuted = new SolidBrush(Theme.ColorMuted);
            Pen oLinePen = new Pen(Theme.ColorLine, 0.75f);

            // nY is the top of the footer band, measured up from the bottom margin. The separator
            // line is drawn there and the footer texts 8 units below it.
            float nY = oMetrics.PageHeight - oMetrics.MarginBottom - oMetrics.FooterHeight;
            g.DrawLine(oLinePen, oMetrics.MarginLeft, nY, oMetrics.PageWidth - oMetrics.MarginRight, nY);

            string cLeft = "Erstellt mit xREViewer  •  "
                + InvoiceLayoutBuilder.KindLabel(oInv) + " " + oInv.InvoiceNumber;
            g.DrawString(cLeft, FontFooter(), oMuted, oMetrics.MarginLeft, nY + 8f);

            // Page number and count are printed as passed in, with no adjustment here.
            string cRight = "Seite " + nPageNo.ToString() + " von " + nPageCount.ToString();
            StringFormat oFmt = new StringFormat();
            oFmt.Alignment = StringAlignment.Far;
            g.DrawString(cRight, FontFooter(), oMuted,
                new RectangleF(oMetrics.MarginLeft, nY + 8f, oMetrics.ContentWidth, 12f), oFmt);
            oMuted.Dispose(); oLinePen.Dispose(); oFmt.Dispose();
        }

        // -------------------------------------------------------------------
        //  Pagination: decide where each page's row slice ends
        // -------------------------------------------------------------------
        // Never strand a section/subordinate title at the very bottom of a page
        // while its first content row falls onto the next page.
        public static List<int> Paginate(Graphics g, List<Row> oRows, PageMetrics oMetrics) {
            // Each entry is the index of a page's first row. A page's rows end at the next entry,
            // or at the end of the list for the last page. The first entry is 0, so at least one
            // page is reported, even for an empty row list.
            List<int> aPageBreaks = new List<int>();
            aPageBreaks.Add(0);
            float nUsed = 0f;
            float nAvailable = oMetrics.ContentHeight;
            for (int i = 0; i <= oRows.Count - 1; i++) {
                float nHeight = Measure(g, oRows[i], oMetrics.ContentWidth);
                float nKeepNext;
                // For a section or sub title, the next row's height is counted too, so the title
                // moves to the next page together with its first content row. Only the immediately
                // following row is considered.
                if ((oRows[i].Kind == RowKind.SectionTitle || oRows[i].Kind == RowKind.SubTitle) && i < oRows.Count - 1) {
                    nKeepNext = Measure(g, oRows[i + 1], oMetrics.ContentWidth);
                } else {
                    nKeepNext = 0f;
                }
                // The nUsed > 0 test never breaks before the first row of a page. A row taller
                // than the whole content area still starts a page of its own, and no empty pages
                // are produced. Example: 650 used, a 25-high title and a 40-high next row give 715
                // > 700, so the break falls before the title.
                if (nUsed > 0f && (nUsed + nHeight + nKeepNext > nAvailable)) {
                    aPageBreaks.Add(i);
                    nUsed = 0f;
                }
                // A breaking row is counted as the first height on the new page.
                nUsed = nUsed + nHeight;
            }
            return aPageBreaks;
        }

        // -------------------------------------------------------------------
        //  Paint exactly one page's rows between nStartRow (inclusive) and
        //  nEndRowExclusive (exclusive) -- called identically by the preview
        //  and the PDF exporter.
        // -------------------------------------------------------------------
        public static void DrawPage(Graphics g, List<Row> oRows, PageMetrics oMetrics,
            Invoice oInv, int nStartRow, int nEndRowExclusive, int nPageNo, int nPageCount) {
            // Rendering settings are applied on every call before anything is painted, so each
            // page is drawn with the same smoothing and text hinting.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // white page background
            g.FillRectangle(new SolidBrush(Color.White), 0f, 0f, oMetrics.PageWidth, oMetrics.PageHeight);

            DrawHeader(g, oMetrics, oInv);
            DrawFooter(g, oMetrics, oInv, nPageNo, nPageCount);

            // Rows stack from the top of the content area with the same Measure heights Paginate
            // used. A slice chosen by Paginate therefore ends within the content height, except
            // for a single oversize row.
            float nY = oMetrics.ContentTop;
            for (int i = nStartRow; i <= nEndRowExclusive - 1; i++) {
                float nHeight = Measure(g, oRows[i], oMetrics.ContentWidth);
                Draw(g, oRows[i], oMetrics.MarginLeft, nY, oMetrics.ContentWidth, nHeight);
                nY = nY + nHeight;
            }
        }
    }
}
