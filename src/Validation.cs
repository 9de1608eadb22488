/*
 * Checks a parsed invoice for missing mandatory fields, totals that do not add up and malformed
 * codes, and provides the Windows dialogs and helpers for viewing the raw XML and for running the
 * external KoSIT validator. InvoiceValidator.Validate is the only public entry point of the
 * built-in check; it fills one issue list with the required-field, per-line, arithmetic and format
 * steps, in that order, and returns it. For the external check, KositSetupForm runs EnsureJava,
 * EnsureJar and EnsureScenario on a worker thread. These methods download and cache a Java
 * runtime, the validator jar and its rule configuration under one per-user folder.
 * KositValidator.Validate then runs the jar on a copy of the XML file and returns a
 * KositRunResult.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

namespace XReViewer
{
    /// <summary>
    /// Ein einzelner Prüfbefund.
    /// </summary>
    public class ValidationIssue
    {
        public ValidationSeverity Severity { get; set; }
        /// <summary>
        /// Holds codes such as "BR-01", or a code with the suffix "-F" for the format warnings.
        /// </summary>
        public string RuleId { get; set; }
        public string Message { get; set; }

        public ValidationIssue(ValidationSeverity nSeverity, string cRule, string cMsg)
        {
            Severity = nSeverity;
            RuleId = cRule;
            Message = cMsg;
        }
    }

    /// <summary>
    /// Pflichtfelder- und Betragsprüfung,
    /// angelehnt an die öffentlichen XRechnung-Geschaeftsregeln (BR-*/BR-CO-*/BR-CL-*).
    /// Diese eigenständige Prüfung ist
    /// kein Ersatz für den KoSIT-Validator: sie erfasst nur die häufigsten
    /// Fehler direkt im XML und zeigt sie strukturiert an.
    /// </summary>
    public static class InvoiceValidator
    {
        /// <summary>
        /// Largest absolute difference, in currency units, that each amount comparison accepts.
        /// Comparisons use a strict greater-than, so 100.00 declared against 100.02 computed
        /// passes, while 100.03 is reported.
        /// </summary>
        private const decimal TOLERANCE = 0.02m;

        /// <summary>
        /// Returns a new list on each call, empty when nothing was found. Checks never stop at the
        /// first finding. The arithmetic step skips amounts that do not parse, so a missing total
        /// yields a required-field error here but no arithmetic error later.
        /// </summary>
        public static List<ValidationIssue> Validate(Invoice oInv)
        {
            List<ValidationIssue> oIssues = new List<ValidationIssue>();

            // --- Pflichtfelder ---
            RequireText(oIssues, oInv.SpecificationId, "BR-01", "Spezifikationskennung (BT-24) fehlt.");
            RequireText(oIssues, oInv.InvoiceNumber, "BR-02", "Rechnungsnummer (BT-1) fehlt.");
            RequireText(oIssues, oInv.IssueDate, "BR-03", "Rechnungsdatum (BT-2) fehlt oder ist nicht als gültiges Datum lesbar.");
            RequireText(oIssues, oInv.TypeCode, "BR-04", "Rechnungsart / Belegcode (BT-3) fehlt.");
            RequireText(oIssues, oInv.Currency, "BR-05", "Rechnungswährung (BT-5) fehlt.");

            // Seller and Buyer are dereferenced without a null check, so the invoice model must
            // always provide both party objects.
            RequireText(oIssues, oInv.Seller.CompanyName, "BR-06", "Verkäufername (BT-27) fehlt.");
            RequireText(oIssues, oInv.Buyer.CompanyName, "BR-07", "Käufername (BT-44) fehlt.");

            // The country code is checked on its own in the next line, so a party with only a
            // country set still counts as having no address.
            if (IsEmptyAddress(oInv.Seller))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-08", "Anschrift des Verkäufers (BG-5) fehlt vollständig."));
            }
            RequireText(oIssues, oInv.Seller.CountryCode, "BR-09", "Länderkennung des Verkäufers (BT-40) fehlt.");

            if (IsEmptyAddress(oInv.Buyer))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-10", "Anschrift des Käufers (BG-8) fehlt vollständig."));
            }
            RequireText(oIssues, oInv.Buyer.CountryCode, "BR-11", "Länderkennung des Käufers (BT-55) fehlt.");

            // These four totals are only checked for presence here; whether they fit together is
            // checked in ValidateArithmetic.
            RequireText(oIssues, oInv.LineTotalAmount, "BR-12", "Summe der Positionsnettobeträge (BT-106) fehlt.");
            RequireText(oIssues, oInv.TaxExclusiveAmount, "BR-13", "Gesamtbetrag netto (BT-109) fehlt.");
            RequireText(oIssues, oInv.TaxInclusiveAmount, "BR-14", "Gesamtbetrag brutto (BT-112) fehlt.");
            RequireText(oIssues, oInv.PayableAmount, "BR-15", "Fälliger Betrag (BT-115) fehlt.");

            // With no lines this error is added and the loop below does nothing; the arithmetic
            // step then compares BT-106 against a computed sum of 0.
            if (oInv.Lines.Count == 0)
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-16", "Die Rechnung enthält keine einzige Rechnungsposition (BG-25)."));
            }

            // Counting starts at 1, so the first line is reported as "Position 1".
            int nIdx = 0;
            foreach (InvoiceLineItem oLine in oInv.Lines)
            {
                nIdx++;
                ValidateLine(oIssues, oLine, nIdx);
            }

            // --- Arithmetik ---
            ValidateArithmetic(oIssues, oInv);

            // --- Formatprüfungen ---
            ValidateFormats(oIssues, oInv);

            return oIssues;
        }

        /// <summary>
        /// Adds one finding per missing or invalid line field, each prefixed with the line's
        /// position, so a line missing several fields produces several findings. Only the missing
        /// unit code is a warning; every other finding here is an error.
        /// </summary>
        private static void ValidateLine(List<ValidationIssue> oIssues, InvoiceLineItem oLine, int nIdx)
        {
            string cPrefix = "Position " + nIdx.ToString();
            if (string.IsNullOrEmpty(oLine.LineId))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-21", cPrefix + ": Positionskennung (BT-126) fehlt."));
            }
            if (string.IsNullOrEmpty(oLine.BilledQuantity))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-22", cPrefix + ": Berechnete Menge (BT-129) fehlt."));
            }
            if (string.IsNullOrEmpty(oLine.BilledUnitCode))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Warning, "BR-23", cPrefix + ": Mengeneinheit (BT-130) fehlt."));
            }
            if (string.IsNullOrEmpty(oLine.LineTotalAmount))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-24", cPrefix + ": Positionsnettobetrag (BT-131) fehlt."));
            }
            if (string.IsNullOrEmpty(oLine.ItemName))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-25", cPrefix + ": Artikelbezeichnung (BT-153) fehlt."));
            }
            if (string.IsNullOrEmpty(oLine.UnitPriceAmount))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-26", cPrefix + ": Artikel-Nettopreis (BT-146) fehlt."));
            }
            else
            {
                decimal dPrice;
                // A price that does not parse is not reported at all; only a parsed value below
                // zero triggers BR-27, so "-5.00" is reported but "abc" is not.
                if (ParseAmount(oLine.UnitPriceAmount, out dPrice) && dPrice < 0)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-27", cPrefix + ": Artikel-Nettopreis (BT-146) darf nicht negativ sein."));
                }
            }
            if (string.IsNullOrEmpty(oLine.TaxCategoryCode))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CL-01", cPrefix + ": Umsatzsteuercode der Position (BT-151) fehlt."));
            }
        }

        /// <summary>
        /// Recomputes the chain of totals from the parsed amounts and reports each relation that
        /// deviates by more than TOLERANCE. A relation is checked only when the amounts it needs
        /// parse. Optional terms (allowances, charges, prepaid and rounding amounts) count as 0
        /// when missing or unreadable.
        /// </summary>
        private static void ValidateArithmetic(List<ValidationIssue> oIssues, Invoice oInv)
        {
            // Summe der Positionssummen
            decimal dLineSum = 0;
            // Lines whose net amount is missing or unreadable add nothing to the sum; ValidateLine
            // reports them, and here they simply lower the computed total.
            foreach (InvoiceLineItem oLine in oInv.Lines)
            {
                decimal dVal;
                if (ParseAmount(oLine.LineTotalAmount, out dVal))
                {
                    dLineSum += dVal;
                }
            }

            decimal dDeclaredLineSum;
            // Example: lines of 40.00 and 60.00 give 100.00; a declared BT-106 of 100.01 passes,
            // while 100.05 is reported.
            if (ParseAmount(oInv.LineTotalAmount, out dDeclaredLineSum))
            {
                if (Math.Abs(dDeclaredLineSum - dLineSum) > TOLERANCE)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CO-10",
                        "Summe der Positionsnettobeträge stimmt nicht: angegeben " + Money(dDeclaredLineSum, oInv.Currency) + ", errechnet aus den Positionen " + Money(dLineSum, oInv.Currency) + "."));
                }
            }

            // netto + Summe der Aufschläge = BT-109
            decimal dDeclaredTaxEx, dDeclaredLine, dAllow, dCharge;
            // The expected net total is built from the declared BT-106, not the recomputed line
            // sum, so a wrong line sum is reported once under BR-CO-10 and not again here.
            if (ParseAmount(oInv.TaxExclusiveAmount, out dDeclaredTaxEx) && ParseAmount(oInv.LineTotalAmount, out dDeclaredLine))
            {
                dAllow = 0;
                dCharge = 0;
                // ParseAmount leaves 0 in the out value when it fails, which is what lets a
                // missing allowance or charge count as zero. For example, 100.00 - 5.00 + 2.00
                // gives an expected 97.00.
                ParseAmount(oInv.AllowanceTotalAmount, out dAllow);
                ParseAmount(oInv.ChargeTotalAmount, out dCharge);
                decimal dExpected = dDeclaredLine - dAllow + dCharge;
                if (Math.Abs(dDeclaredTaxEx - dExpected) > TOLERANCE)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CO-13",
                        "Gesamtbetrag netto (" + Money(dDeclaredTaxEx, oInv.Currency) + ") = Positionssumme - Nachässe + Zuschläge (" + Money(dExpected, oInv.Currency) + ") stimmt nicht überein."));
                }
            }

            // BT-112 = BT-109 + BT-110
            decimal dTax, dIncl, dTaxAmount;
            // dTax receives the net total BT-109 and dTaxAmount the VAT total BT-110; without a
            // parsable BT-110 this whole check is skipped.
            if (ParseAmount(oInv.TaxInclusiveAmount, out dIncl) && ParseAmount(oInv.TaxExclusiveAmount, out dTax) && ParseAmount(oInv.TaxAmount, out dTaxAmount))
            {
                // Example: a net total of 100.00 plus 19.00 VAT gives an expected gross total of
                // 119.00.
                decimal dExpected = dTax + dTaxAmount;
                if (Math.Abs(dIncl - dExpected) > TOLERANCE)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CO-15",
                        "Gesamtbetrag brutto (" + Money(dIncl, oInv.Currency) + ") = netto + Umsatzsteuer (" + Money(dExpected, oInv.Currency) + ") stimmt nicht überein."));
                }
            }

            // BT-115 = BT-112 - BT-113 (+ BT-114)
            decimal dPayable, dPrepaid, dRounding;
            // dIncl is parsed again here because the previous block may not have run. Example:
            // 119.00 gross, 20.00 prepaid and 0.01 rounding give an expected payable amount of
            // 99.01.
            if (ParseAmount(oInv.PayableAmount, out dPayable) && ParseAmount(oInv.TaxInclusiveAmount, out dIncl))
            {
                dPrepaid = 0;
                dRounding = 0;
                ParseAmount(oInv.PrepaidAmount, out dPrepaid);
                ParseAmount(oInv.RoundingAmount, out dRounding);
                decimal dExpected = dIncl - dPrepaid + dRounding;
                if (Math.Abs(dPayable - dExpected) > TOLERANCE)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CO-16",
                        "Fälliger Betrag (" + Money(dPayable, oInv.Currency) + ") = brutto - gezahlt + Rundung (" + Money(dExpected, oInv.Currency) + ") stimmt nicht überein."));
                }
            }

            // Summe der Aufschlüsselungen
            decimal dTaxSum = 0;
            // Rows whose tax amount is unreadable are left out of the sum.
            foreach (TaxBreakdownRow oRow in oInv.TaxBreakdown)
            {
                decimal dVal;
                if (ParseAmount(oRow.TaxAmount, out dVal))
                {
                    dTaxSum += dVal;
                }
            }
            decimal dTaxTotal;
            // Skipped when there are no breakdown rows, so an invoice without a breakdown is never
            // reported under BR-CO-14, even when BT-110 is set.
            if (oInv.TaxBreakdown.Count > 0 && ParseAmount(oInv.TaxAmount, out dTaxTotal))
            {
                if (Math.Abs(dTaxTotal - dTaxSum) > TOLERANCE)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CO-14",
                        "Umsatzsteuer gesamt (" + Money(dTaxTotal, oInv.Currency) + ") stimmt nicht mit der Summe der Umsatzsteuer-Aufschlüsselung (" + Money(dTaxSum, oInv.Currency) + ") überein."));
                }
            }

            // Je Aufschlüsselungszeile: Grundlage * Satz / 100 = Steuerbetrag
            foreach (TaxBreakdownRow oRow in oInv.TaxBreakdown)
            {
                decimal dBasis, dRate, dRowTax;
                // A row is not checked when its basis, rate or tax amount is missing or fails to
                // parse.
                if (!ParseAmount(oRow.BasisAmount, out dBasis) || !ParseAmount(oRow.RatePercent, out dRate) || !ParseAmount(oRow.TaxAmount, out dRowTax))
                {
                    continue;
                }
                // Rates of zero or below are skipped, so rows with a 0 % rate are never compared.
                if (dRate <= 0m)
                {
                    continue;
                }
                // Math.Round without a mode rounds halves to even: 0.50 at 5 % gives 0.025,
                // rounded to 0.02, while 100.00 at 19 % gives exactly 19.00. The tolerance is then
                // applied to the rounded value.
                decimal dExpected = Math.Round(dBasis * dRate / 100m, 2);
                if (Math.Abs(dRowTax - dExpected) > TOLERANCE)
                {
                    oIssues.Add(new ValidationIssue(ValidationSeverity.Error, "BR-CO-17",
                        "Umsatzsteuer " + oRow.CategoryCode + " " + CodeLists.FormatPercent(oRow.RatePercent) + ": angegeben " + Money(dRowTax, oInv.Currency) + ", errechnet " + Money(dExpected, oInv.Currency) + "."));
                }
            }
        }

        /// <summary>
        /// Format checks run only on non-empty values, since empty ones were already reported as
        /// errors, and they produce only warnings. The patterns require upper-case letters, so
        /// "eur" and "de" are flagged, as well as "EURO".
        /// </summary>
        private static void ValidateFormats(List<ValidationIssue> oIssues, Invoice oInv)
        {
            if (!string.IsNullOrEmpty(oInv.Currency) && !System.Text.RegularExpressions.Regex.IsMatch(oInv.Currency, @"^[A-Z]{3}$"))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Warning, "BR-05-F", "Rechnungswährung '" + oInv.Currency + "' ist kein gültiger 3-stelliger ISO-4217-Code."));
            }
            if (!string.IsNullOrEmpty(oInv.Seller.CountryCode) && !System.Text.RegularExpressions.Regex.IsMatch(oInv.Seller.CountryCode, @"^[A-Z]{2}$"))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Warning, "BR-09-F", "Länderkennung des Verkäufers '" + oInv.Seller.CountryCode + "' ist kein gültiger 2-stelliger ISO-3166-Code."));
            }
            if (!string.IsNullOrEmpty(oInv.Buyer.CountryCode) && !System.Text.RegularExpressions.Regex.IsMatch(oInv.Buyer.CountryCode, @"^[A-Z]{2}$"))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Warning, "BR-11-F", "Länderkennung des Käufers '" + oInv.Buyer.CountryCode + "' ist kein gültiger 2-stelliger ISO-3166-Code."));
            }
        }

        /// <summary>
        /// Reports cRule as an error only for null or empty text; whitespace-only text counts as
        /// present.
        /// </summary>
        private static void RequireText(List<ValidationIssue> oIssues, string cValue, string cRule, string cMsg)
        {
            if (string.IsNullOrEmpty(cValue))
            {
                oIssues.Add(new ValidationIssue(ValidationSeverity.Error, cRule, cMsg));
            }
        }

        /// <summary>
        /// A party counts as having no address only when all three fields are null or empty; any
        /// one filled field is enough.
        /// </summary>
        private static bool IsEmptyAddress(PartyInfo oParty)
        {
            return string.IsNullOrEmpty(oParty.StreetLine) && string.IsNullOrEmpty(oParty.City) && string.IsNullOrEmpty(oParty.PostalCode);
        }

        /// <summary>
        /// Parses with the invariant culture, so a dot is the decimal separator and commas are read
        /// as group separators; surrounding whitespace is trimmed first. NumberStyles.Any also
        /// admits signs, parentheses, exponents and the invariant currency sign. Null, empty or
        /// unreadable text gives false and 0; for example, " 1234.50 " gives 1234.50.
        /// </summary>
        private static bool ParseAmount(string cValue, out decimal dResult)
        {
            if (string.IsNullOrEmpty(cValue))
            {
                dResult = 0;
                return false;
            }
            return decimal.TryParse(cValue.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dResult);
        }

        /// <summary>
        /// Formats amounts for messages in German style with two decimals, followed by the trimmed
        /// upper-case currency, and falls back to EUR when none is set. For example, 1234.5 with
        /// "eur" gives "1.234,50 EUR".
        /// </summary>
        private static string Money(decimal dValue, string cCurrency)
        {
            string cCur = string.IsNullOrEmpty(cCurrency) ? "EUR" : cCurrency.Trim().ToUpperInvariant();
            return dValue.ToString("N2", new System.Globalization.CultureInfo("de-DE")) + " " + cCur;
        }
    }





    /// <summary>
    /// Read-only window that shows one file's content, indented when it parses as XML. It offers
    /// buttons to copy all text and to close, and shows the full path in a status bar.
    /// </summary>
    public class XmlViewerForm : Form
    {
        private TextBox oTextBox;
        private StatusStrip oStatusStrip;
        private ToolStripStatusLabel oStatusLabel;



        /// <summary>
        /// The file is read here in the constructor, not when the window is shown, so the content
        /// is ready as soon as the form exists.
        /// </summary>
        public XmlViewerForm(string cFilePath)
        {
            this.Text = "XML-Quelle - " + Path.GetFileName(cFilePath);
            this.Width = 900;
            this.Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;

            ToolStrip oToolbar = new ToolStrip();
            ToolStripButton oCopyButton = new ToolStripButton("Alles kopieren");
            oCopyButton.Click += new EventHandler(this.OnCopyClick);
            ToolStripButton oCloseButton = new ToolStripButton("Schließen");
            oCloseButton.Click += new EventHandler(this.OnCloseClick);
            oToolbar.Items.Add(oCopyButton);
            oToolbar.Items.Add(oCloseButton);
            this.Controls.Add(oToolbar);


            oStatusStrip = new StatusStrip();
            oStatusLabel = new ToolStripStatusLabel(cFilePath);
            oStatusLabel.Spring = true;
            oStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            oStatusStrip.Items.Add(oStatusLabel);
            this.Controls.Add(oStatusStrip);

            oTextBox = new TextBox();
            oTextBox.Dock = DockStyle.Fill;
            oTextBox.Multiline = true;
            oTextBox.ReadOnly = true;
            oTextBox.WordWrap = false;
            oTextBox.ScrollBars = ScrollBars.Both;
            oTextBox.Font = new Font("Consolas", 10f);
            oTextBox.BackColor = System.Drawing.Color.White;
            this.Controls.Add(oTextBox);


            // Moving the filled text box to the front of the z-order makes it docked last. The
            // toolbar and status strip thus keep their space, and the text box takes only what
            // remains instead of lying under them.
            oTextBox.BringToFront();


            string cXmlText = FormatXmlForDisplay(cFilePath);
            oTextBox.Text = cXmlText;
            // Clears any selection and puts the caret at the start, so the view opens at the top
            // of the text.
            oTextBox.SelectionStart = 0;
            oTextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Returns the content re-indented with two spaces when it loads as XML. If loading or
        /// writing fails, the raw text is returned instead; if even reading fails, a message with
        /// the error is returned, so the viewer always has text to show.
        /// </summary>
        private static string FormatXmlForDisplay(string cFilePath)
        {
            try
            {
                XmlDocument oDoc = new XmlDocument();
                // With no resolver set, loading does not fetch external DTDs or entities that the
                // file refers to.
                oDoc.XmlResolver = null;
                oDoc.Load(cFilePath);

                System.Text.StringBuilder oSb = new System.Text.StringBuilder();
                XmlWriterSettings oSettings = new XmlWriterSettings();
                oSettings.Indent = true;
                oSettings.IndentChars = "  ";
                // The writer's own declaration is left out because writing into a StringBuilder
                // would declare UTF-16. A fixed UTF-8 declaration is prepended on return instead,
                // whatever the file itself declared.
                oSettings.OmitXmlDeclaration = true;
                oSettings.NewLineChars = Environment.NewLine;

                XmlWriter oWriter = XmlWriter.Create(oSb, oSettings);
                oDoc.Save(oWriter);
                // Closing flushes the writer; reading the builder before this could return
                // incomplete text.
                oWriter.Close();

                return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + oSb.ToString();
            }
            catch
            {
                try
                {
                    return File.ReadAllText(cFilePath);
                }
                catch (Exception ex)
                {
                    return "Die Datei konnte nicht gelesen werden:" + Environment.NewLine + ex.Message;
                }
            }
        }

        /// <summary>
        /// Copies the whole text and confirms this in the status bar. Empty text does nothing, and
        /// clipboard failures are swallowed, which leaves the status unchanged.
        /// </summary>
        private void OnCopyClick(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(oTextBox.Text))
                {
                    Clipboard.SetText(oTextBox.Text);
                    oStatusLabel.Text = "In die Zwischenablage kopiert.";
                }
            }
            catch
            {
            }
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            Close();
        }
    }


    /// <summary>
    /// Ergebnis eines KoSIT-Validator-Laufs.
    /// </summary>
    public class KositRunResult
    {
        /// <summary>
        /// Stays true only when Validate got through without an exception; otherwise Validate
        /// resets it to false and stores the exception message in ErrorMessage.
        /// </summary>
        public bool Started { get; set; }
        public int ExitCode { get; set; }
        /// <summary>
        /// Empty unless the report file existed after the run; when set, it points into a temporary
        /// folder that Validate leaves in place.
        /// </summary>
        public string ReportHtmlPath { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        public string ErrorMessage { get; set; }

        public KositRunResult()
        {
            Started = false;
            ExitCode = 0;
            ReportHtmlPath = "";
            StdOut = "";
            StdErr = "";
            ErrorMessage = "";
        }

        // Nur ein Exit-Code von 0 gilt als formell gültige Rechnung.
        public bool IsValid
        {
            get { return Started && ExitCode == 0; }
        }
    }

    /// <summary>
    /// Lädt - beim ersten Start automatisch - alles, was zur echten
    /// KoSIT-Prüfung nötig ist: eine private Java-Laufzeitumgebung, den
    /// KoSIT-Validator und die aktuellen XRechnung-Prüfregeln. Alles landet
    /// im Anwendungsdaten-Ordner des aktuell angemeldeten
    /// Windows-Benutzers; Java wird nicht systemweit installiert oder
    /// geändert, und der KoSIT-Prüfbericht wird nur lokal ausgewertet.
    /// </summary>
    public static class KositValidator
    {
        /// <summary>
        /// Sets the process-wide protocol for all later web requests to TLS 1.2 only, replacing any
        /// earlier setting, before this class downloads anything; an exception here is ignored.
        /// </summary>
        static KositValidator()
        {
            // GitHub und Adoptium verlangen ein modernes TLS.
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilt on each call from the current user's roaming application data folder; all cached
        /// downloads live in its subfolders jre and kosit.
        /// </summary>
        public static string BaseDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\xREViewer";
        }

        /// <summary>
        /// Each Ensure call gets a fresh client; the User-Agent header is set because the GitHub
        /// API rejects requests that lack one.
        /// </summary>
        private static WebClient NewClient()
        {
            WebClient oClient = new WebClient();
            oClient.Headers.Add("User-Agent", "xREViewer");
            return oClient;
        }

        // Die Umgebungsvariable XREVIEWER_DOWNLOAD_URL ersetzt, wenn gesetzt, Schema und Host
        // der abgefragten Adressen; Pfad und Abfrage bleiben.
        private static string DownloadUrl(string cUrl)
        {
            // Only the metadata queries pass through this method; the package and asset links read
            // from the responses are downloaded exactly as given. For example, a base ending in
            // "/" is trimmed, and then
            // "/v3/assets/latest/17/hotspot?image_type=jre&os=windows&architecture=x64" is
            // appended unchanged.
            string cBase = Environment.GetEnvironmentVariable("XREVIEWER_DOWNLOAD_URL");
            return string.IsNullOrEmpty(cBase) ? cUrl : cBase.TrimEnd('/') + new Uri(cUrl).PathAndQuery;
        }

        public static bool IsFullySetUp()
        {
            // True only when all three parts are found in the cache; this starts no download and
            // does not check that the files are complete.
            return !string.IsNullOrEmpty(FindCachedJava()) && !string.IsNullOrEmpty(FindCachedJar()) && !string.IsNullOrEmpty(FindCachedScenario());
        }

        private static string FindCachedJava()
        {
            // The search covers all subfolders, so java.exe is found at whatever depth the
            // extracted archive placed it. The first match is used, and "" means it is not cached.
            string cRoot = BaseDir() + "\\jre";
            if (!Directory.Exists(cRoot))
            {
                return "";
            }
            string[] aFound = Directory.GetFiles(cRoot, "java.exe", System.IO.SearchOption.AllDirectories);
            return aFound.Length > 0 ? aFound[0] : "";
        }

        private static string FindCachedJar()
        {
            // Only the top level of the kosit folder is searched, which is where EnsureJar saves
            // the jar; subfolders such as config are not searched.
            string cRoot = BaseDir() + "\\kosit";
            if (!Directory.Exists(cRoot))
            {
                return "";
            }
            string[] aFound = Directory.GetFiles(cRoot, "validator-*-standalone.jar");
            return aFound.Length > 0 ? aFound[0] : "";
        }

        private static string FindCachedScenario()
        {
            // The search covers all subfolders of config, like the Java search, and returns ""
            // when no scenarios.xml exists.
            string cRoot = BaseDir() + "\\kosit\\config";
            if (!Directory.Exists(cRoot))
            {
                return "";
            }
            string[] aFound = Directory.GetFiles(cRoot, "scenarios.xml", System.IO.SearchOption.AllDirectories);
            return aFound.Length > 0 ? aFound[0] : "";
        }

        /// <summary>
        /// Entfernt alles, was xREViewer schon einmal heruntergeladen hat
        /// (Java, KoSIT-Validator, Prüfregeln), damit beim nächsten Start
        /// alles erneut von den offiziellen Quellen geladen wird.
        /// </summary>
        public static void ClearCache()
        {
            // Deletes the whole per-user folder recursively, including jre, kosit and config. Any
            // error is swallowed, so a locked file can leave the cache partly deleted, and
            // IsFullySetUp then reports whatever remains.
            try
            {
                if (Directory.Exists(BaseDir()))
                {
                    Directory.Delete(BaseDir(), true);
                }
            }
            catch { }
        }

        // Liefert den Pfad zur java.exe; lädt bei Bedarf die neueste
        // Adoptium-JRE (Temurin 17) von der offiziellen Adoptium-API herunter.
        public static string EnsureJava()
        {
            // A cached java.exe is returned without any network access; only a missing one
            // triggers the download below.
            string cCached = FindCachedJava();
            if (!string.IsNullOrEmpty(cCached))
            {
                return cCached;
            }

            string cRoot;
            string cTmp;
            WebClient oWeb = NewClient();
            // Asks for the latest Java 17 runtime build for 64-bit Windows; the response is a JSON
            // array of packages, and the first one is used.
            string cMetaJson = oWeb.DownloadString(DownloadUrl("https://api.adoptium.net/v3/assets/latest/17/hotspot?image_type=jre&os=windows&architecture=x64"));

            JavaScriptSerializer oSer = new JavaScriptSerializer();
            oSer.MaxJsonLength = int.MaxValue;
            // The JSON is walked by casts and key lookups, so an empty array, a missing key or a
            // different shape throws, and that exception reaches the caller.
            object[] aPackages = (object[])oSer.DeserializeObject(cMetaJson);
            Dictionary<string, object> oFirst = (Dictionary<string, object>)aPackages[0];
            Dictionary<string, object> oBinary = (Dictionary<string, object>)oFirst["binary"];
            Dictionary<string, object> oPkg = (Dictionary<string, object>)oBinary["package"];
            string cZipUrl = (string)oPkg["link"];
            string cChecksum = oPkg.ContainsKey("checksum") ? oPkg["checksum"] as string : null;
            // A package without a checksum is refused before anything is downloaded; for the jar
            // and the configuration, a digest is optional.
            if (string.IsNullOrEmpty(cChecksum))
            {
                throw new Exception("Für die Java-Laufzeitumgebung wurde keine Prüfsumme angegeben.");
            }

            cRoot = BaseDir() + "\\jre";
            Directory.CreateDirectory(cRoot);
            cTmp = BaseDir() + "\\jre_download.zip";
            // The zip goes to a temporary name and is verified before extraction. On a mismatch,
            // VerifySha256 deletes it and throws, so nothing is extracted into jre.
            oWeb.DownloadFile(cZipUrl, cTmp);
            VerifySha256(cTmp, cChecksum);
            System.IO.Compression.ZipFile.ExtractToDirectory(cTmp, cRoot);
            File.Delete(cTmp);

            // Searching again after extraction confirms that the archive really contained a
            // java.exe.
            string[] aFound = Directory.GetFiles(cRoot, "java.exe", System.IO.SearchOption.AllDirectories);
            if (aFound.Length == 0)
            {
                throw new Exception("Die heruntergeladene Java-Laufzeitumgebung enthält keine java.exe.");
            }
            return aFound[0];
        }

        // Liefert den Pfad zur KoSIT-Validator-Standalone-.jar; lädt bei Bedarf
        // die neueste Veröffentlichung von itplr-kosit/validator herunter.
        public static string EnsureJar()
        {
            // A cached jar is returned without any network access.
            string cCached = FindCachedJar();
            if (!string.IsNullOrEmpty(cCached))
            {
                return cCached;
            }

            string cKositDir;
            WebClient oWeb = NewClient();
            string cApi = "https://api.github.com/repos/itplr-kosit/validator/releases/latest";
            string cMetaJson = oWeb.DownloadString(DownloadUrl(cApi));

            JavaScriptSerializer oSer = new JavaScriptSerializer();
            oSer.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> oRelease = (Dictionary<string, object>)oSer.DeserializeObject(cMetaJson);
            object[] aAssets = (object[])oRelease["assets"];

            string cDownloadUrl = "";
            string cFileName = "";
            string cDigest = "";
            // When several assets end in -standalone.jar, the last one in the list wins, because
            // each match overwrites the previous values.
            foreach (object oAssetObj in aAssets)
            {
                Dictionary<string, object> oAsset = (Dictionary<string, object>)oAssetObj;
                string cName = (string)oAsset["name"];
                if (cName.EndsWith("-standalone.jar"))
                {
                    cFileName = cName;
                    cDownloadUrl = (string)oAsset["browser_download_url"];
                    // The digest is optional; an asset without one is saved without verification.
                    cDigest = oAsset.ContainsKey("digest") ? oAsset["digest"] as string : "";
                }
            }
            if (string.IsNullOrEmpty(cDownloadUrl))
            {
                throw new Exception("In der aktuellen KoSIT-Validator-Veröffentlichung wurde keine *-standalone.jar-Datei gefunden.");
            }

            cKositDir = BaseDir() + "\\kosit";
            Directory.CreateDirectory(cKositDir);
            // FindCachedJar looks for validator-*-standalone.jar, so the saved file is found as
            // cached next time only when its release name fits that pattern.
            string cDest = cKositDir + "\\" + cFileName;
            oWeb.DownloadFile(cDownloadUrl, cDest);
            if (!string.IsNullOrEmpty(cDigest))
            {
                // On a mismatch the jar is deleted before the exception is thrown, so it is not
                // picked up as cached later.
                VerifySha256(cDest, cDigest);
            }
            return cDest;
        }

        // Liefert den Pfad zur scenarios.xml; lädt bei Bedarf die neueste
        // XRechnung-KoSIT-Konfigurationsveröffentlichung herunter.
        public static string EnsureScenario()
        {
            string cCached = FindCachedScenario();
            if (!string.IsNullOrEmpty(cCached))
            {
                return cCached;
            }

            string cCfgDir;
            WebClient oWeb = NewClient();
            string cApi = "https://api.github.com/repos/itplr-kosit/validator-configuration-xrechnung/releases/latest";
            string cMetaJson = oWeb.DownloadString(DownloadUrl(cApi));

            JavaScriptSerializer oSer = new JavaScriptSerializer();
            oSer.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> oRelease = (Dictionary<string, object>)oSer.DeserializeObject(cMetaJson);
            object[] aAssets = (object[])oRelease["assets"];

            string cDownloadUrl = "";
            string cFileName = "";
            string cDigest = "";
            foreach (object oAssetObj in aAssets)
            {
                Dictionary<string, object> oAsset = (Dictionary<string, object>)oAssetObj;
                string cName = (string)oAsset["name"];
                // As in EnsureJar, the last .zip asset in the list wins.
                if (cName.EndsWith(".zip"))
                {
                    cFileName = cName;
                    cDownloadUrl = (string)oAsset["browser_download_url"];
                    cDigest = oAsset.ContainsKey("digest") ? oAsset["digest"] as string : "";
                }
            }
            if (string.IsNullOrEmpty(cDownloadUrl))
            {
                throw new Exception("In der aktuellen XRechnung-Konfigurationsveröffentlichung wurde keine .zip-Datei gefunden.");
            }

            cCfgDir = BaseDir() + "\\kosit\\config";
            Directory.CreateDirectory(cCfgDir);
            // The archive goes to a temporary file next to config and is removed after extraction.
            // scenarios.xml is then searched at any depth, since its place inside the archive is
            // not fixed here.
            string cTmp = BaseDir() + "\\kosit\\config_download.zip";
            oWeb.DownloadFile(cDownloadUrl, cTmp);
            if (!string.IsNullOrEmpty(cDigest))
            {
                VerifySha256(cTmp, cDigest);
            }
            System.IO.Compression.ZipFile.ExtractToDirectory(cTmp, cCfgDir);
            File.Delete(cTmp);

            string[] aFound = Directory.GetFiles(cCfgDir, "scenarios.xml", System.IO.SearchOption.AllDirectories);
            if (aFound.Length == 0)
            {
                throw new Exception("In der heruntergeladenen XRechnung-Konfiguration wurde keine scenarios.xml gefunden.");
            }
            return aFound[0];
        }

        public static KositRunResult Validate(string cXmlFile, string cJavaExe, string cJarPath, string cScenarioPath)
        {
            // Runs the jar on a copy of the XML file and collects the exit code, both output
            // streams and the report path. Any exception becomes a result with Started set to
            // false and the message, so callers check the result instead of catching. The paths
            // are meant to come from the Ensure methods.
            KositRunResult oResult = new KositRunResult();
            try
            {
                // A new folder per run, named with a GUID in N format (32 hex digits without
                // hyphens), keeps repeated runs apart. It is not deleted afterwards, because
                // ReportHtmlPath points into it.
                string cWorkDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "xREViewer_Kosit_" + Guid.NewGuid().ToString("N"));
                string cOutDir = System.IO.Path.Combine(cWorkDir, "out");
                Directory.CreateDirectory(cWorkDir);
                Directory.CreateDirectory(cOutDir);

                // Because the copy keeps the original file name, the report name derives from it;
                // for example, invoice.xml leads to out\invoice-report.html, which is looked up
                // after the run.
                string cDest = System.IO.Path.Combine(cWorkDir, System.IO.Path.GetFileName(cXmlFile));
                File.Copy(cXmlFile, cDest, true);

                ProcessStartInfo oStart = new ProcessStartInfo();
                oStart.FileName = cJavaExe;
                // The arguments name the jar, the scenario file, the output folder and the input
                // copy; each path is quoted, so a path containing spaces stays one argument.
                oStart.Arguments = "-jar " + Quote(cJarPath) + " -s " + Quote(cScenarioPath) + " -h -o " + Quote(cOutDir) + " " + Quote(cDest);
                oStart.WorkingDirectory = cWorkDir;
                oStart.UseShellExecute = false;
                oStart.CreateNoWindow = true;
                oStart.RedirectStandardInput = true;
                oStart.RedirectStandardOutput = true;
                oStart.RedirectStandardError = true;

                using (Process oProc = new Process())
                {
                    oProc.StartInfo = oStart;
                    oProc.Start();
                    // Closing stdin right after the start means the process sees end of input
                    // instead of waiting for it.
                    oProc.StandardInput.Close();
                    // Beide Ausgaben werden gleichzeitig gelesen: so blockiert ein voller
                    // stderr-Puffer nicht das Lesen von stdout, und das Zeitlimit greift.
                    System.Threading.Tasks.Task<string> oOutTask = oProc.StandardOutput.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> oErrTask = oProc.StandardError.ReadToEndAsync();
                    // Waits at most 120000 ms, that is two minutes. If the process is still
                    // running then, reading ExitCode throws, the catch resets Started to false,
                    // and ErrorMessage carries the reason.
                    oProc.WaitForExit(120000);

                    oResult.Started = true;
                    oResult.ExitCode = oProc.ExitCode;
                    // Result blocks until its stream has been read to the end.
                    oResult.StdOut = oOutTask.Result;
                    oResult.StdErr = oErrTask.Result;
                }

                string cReportPath = System.IO.Path.Combine(cOutDir, System.IO.Path.GetFileNameWithoutExtension(cDest) + "-report.html");
                if (File.Exists(cReportPath))
                {
                    oResult.ReportHtmlPath = cReportPath;
                }
            }
            catch (Exception ex)
            {
                oResult.Started = false;
                oResult.ErrorMessage = ex.Message;
            }
            return oResult;
        }

        private static string Quote(string cValue)
        {
            return Convert.ToChar(34).ToString() + cValue + Convert.ToChar(34).ToString();
        }

        private static void VerifySha256(string cFile, string cExpected)
        {
            // Accepts the expected value either as bare hex or with a leading "sha256:", in any
            // letter case.
            string cHex = cExpected.Trim();
            if (cHex.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
            {
                cHex = cHex.Substring(7);
            }
            byte[] aHash;
            using (System.Security.Cryptography.SHA256 oSha = System.Security.Cryptography.SHA256.Create())
            using (FileStream oStream = File.OpenRead(cFile))
            {
                aHash = oSha.ComputeHash(oStream);
            }
            // BitConverter gives upper-case byte pairs joined by hyphens, such as "AB-01-..."; the
            // hyphens are removed so the result can be compared with plain hex.
            string cActual = BitConverter.ToString(aHash).Replace("-", "");
            if (!string.Equals(cActual, cHex, StringComparison.OrdinalIgnoreCase))
            {
                // The file is deleted before the exception is thrown, so the Ensure methods
                // neither extract it nor return its path.
                File.Delete(cFile);
                throw new Exception("Die Prüfsumme der heruntergeladenen Datei " + Path.GetFileName(cFile) + " stimmt nicht.");
            }
        }
    }

    /// <summary>
    /// Kleiner Fortschritts-Dialog für die erstmalige Einrichtung. Die
    /// eigentliche Arbeit läuft in einem Hintergrund-Thread; der Dialog
    /// aktualisiert sich dazwischen per Timer, damit das Fenster nicht einfriert.
    /// </summary>
    public class KositSetupForm : Form
    {
        private Label oLabel;
        private ProgressBar oBar;
        private System.Windows.Forms.Timer oTimer;
        private System.Threading.Thread oThread;

        /// <summary>
        /// These properties are written by the worker thread and read by the timer on the UI
        /// thread. IsDone is set only after all the others have been written.
        /// </summary>
        public string StatusText { get; set; }
        public bool IsDone { get; set; }
        public string ErrorMessage { get; set; }
        public string JavaExePath { get; set; }
        public string JarPath { get; set; }
        public string ScenarioPath { get; set; }

        /// <summary>
        /// The dialog has no title-bar buttons, so the user cannot close it from there; it closes
        /// itself once the worker reports that it is done.
        /// </summary>
        public KositSetupForm()
        {
            StatusText = "Wird vorbereitet...";
            IsDone = false;
            ErrorMessage = "";
            JavaExePath = "";
            JarPath = "";
            ScenarioPath = "";

            this.Text = "KoSIT-Validator wird eingerichtet...";
            this.Width = 460;
            this.Height = 150;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;

            oLabel = new Label();
            oLabel.Text = StatusText;
            oLabel.Location = new Point(16, 20);
            oLabel.Size = new Size(420, 20);
            this.Controls.Add(oLabel);

            oBar = new ProgressBar();
            oBar.Style = ProgressBarStyle.Marquee;
            oBar.Location = new Point(16, 50);
            oBar.Size = new Size(420, 20);
            this.Controls.Add(oBar);

            oTimer = new System.Windows.Forms.Timer();
            // Every 150 ms the tick copies the worker's status text into the label and checks
            // whether the work is complete.
            oTimer.Interval = 150;
            oTimer.Tick += new EventHandler(this.OnTick);

            // Work starts on Shown rather than in the constructor, so the window is visible before
            // the first download begins.
            Shown += new EventHandler(this.OnShown);
        }

        private void OnShown(object sender, EventArgs e)
        {
            oTimer.Start();
            oThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.WorkerRun));
            // A background thread does not keep the process alive if the application exits while a
            // download is still running.
            oThread.IsBackground = true;
            oThread.Start();
        }

        /// <summary>
        /// Runs the three Ensure steps in order. The first exception stops the remaining steps,
        /// leaves their paths as "" and keeps the status text of the step that failed. IsDone is
        /// set in every case.
        /// </summary>
        private void WorkerRun()
        {
            try
            {
                StatusText = "Prüfe/lade Java-Laufzeitumgebung (bis ca. 45 MB)...";
                JavaExePath = KositValidator.EnsureJava();
                StatusText = "Prüfe/lade KoSIT-Validator...";
                JarPath = KositValidator.EnsureJar();
                StatusText = "Prüfe/lade XRechnung-Prüfregeln...";
                ScenarioPath = KositValidator.EnsureScenario();
                StatusText = "Fertig.";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            IsDone = true;
        }

        /// <summary>
        /// On completion the dialog result becomes OK when there is no error message and Abort
        /// otherwise; callers read the paths or ErrorMessage after the dialog returns.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            oLabel.Text = StatusText;
            if (IsDone)
            {
                oTimer.Stop();
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    DialogResult = DialogResult.Abort;
                }
                Close();
            }
        }
    }

    /// <summary>
    /// Ergebnis einer Online-Prüfung über pruefung.xrechnung.digital.
    /// </summary>
    public class OnlineRunResult
    {
        public bool Success { get; set; }
        public bool Valid { get; set; }
        public bool Acceptable { get; set; }
        public string ValidityExplanation { get; set; }
        public string AcceptabilityExplanation { get; set; }
        public string ReportHtml { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// All flags start as false and all texts as empty until a caller fills them.
        /// </summary>
        public OnlineRunResult()
        {
            Success = false;
            Valid = false;
            Acceptable = false;
            ValidityExplanation = "";
            AcceptabilityExplanation = "";
            ReportHtml = "";
            ErrorMessage = "";
        }
    }
}
