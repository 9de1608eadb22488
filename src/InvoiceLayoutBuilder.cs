/*
 * Turns a parsed invoice into a flat, ordered list of Row records that a preview or print renderer
 * can walk from top to bottom. Build is the single entry point. It adds a main title and the
 * validation result, then seller, buyer, optional delivery address, general data, one block per
 * line item, payment, totals, tax breakdown, an optional note and a closing disclaimer. Each small
 * Add helper appends exactly one Row (or none), so the list order is exactly the call order in
 * Build. Field rows with null or empty values are dropped, so a section can end up as a bare
 * heading when all its fields are empty.
 */
using System;
using System.Collections.Generic;

namespace XReViewer
{
    // =====================================================================
    //  Aufbereitung einer eingelesenen Rechnung als Liste einzelner Zeilen,
    //  beschriftet wie auf einem deutschen Rechnungsformular.
    // =====================================================================
    public static class InvoiceLayoutBuilder
    {
        /// <summary>
        /// Returns "Gutschrift" when the type code is exactly "381" or "261", and "Rechnung" for
        /// every other value, including null or empty codes. Build reuses this word as a prefix for
        /// several labels, so any new return value must still read correctly with suffixes like
        /// "sart" or "snummer" appended.
        /// </summary>
        public static string KindLabel(Invoice oInv)
        {
            if (oInv.TypeCode == "381" || oInv.TypeCode == "261")
            {
                return "Gutschrift";
            }
            return "Rechnung";
        }

        // Baut das Voransichts-/Druck-Layout als Liste einzelner Zeilen auf.
        public static List<Row> Build(Invoice oInv)
        {
            List<Row> oRows = new List<Row>();

            // Computed once and reused in the title, the general-data labels, each position
            // heading and the note subtitle, so all of them name the same document kind.
            String cKind = KindLabel(oInv);

            // This is the first row of the list. Because the list is no longer empty afterwards,
            // every later AddSection call inserts its 14-unit spacer.
            AddMainTitle(oRows, "Übersicht zur " + cKind + " " + oInv.InvoiceNumber);

            // The validation block sits between the title and the first section. It runs the
            // validator on every call to Build, so the preview reflects the invoice as it is at
            // build time.
            AddValidationBlock(oRows, oInv);

            // ---------------------------------------------------------------
            //  Informationen zum Verkaeufer
            // ---------------------------------------------------------------
            AddSection(oRows, "Informationen zum Verkäufer");
            // Each AddField below skips null or empty values, so only filled-in seller data
            // produces rows, while the remaining rows keep their fixed order.
            AddField(oRows, "Firmenname", oInv.Seller.CompanyName);
            AddField(oRows, "Verkäufername", oInv.Seller.TradeName);
            AddField(oRows, "Adresszeile 1", oInv.Seller.StreetLine);
            AddField(oRows, "PLZ", oInv.Seller.PostalCode);
            AddField(oRows, "Ort", oInv.Seller.City);
            AddField(oRows, "Land", CodeLists.CountryText(oInv.Seller.CountryCode));
            AddField(oRows, "USt-IdNr.", oInv.Seller.VatId);
            AddField(oRows, "Registernummer", oInv.Seller.RegistrationId);
            AddField(oRows, "Rechtliche Informationen", oInv.Seller.LegalInfo);
            // NetAddressText may return a two-line value that joins the endpoint id and its scheme
            // with a line break, so renderers must allow multi-line field values.
            AddField(oRows, "Netzwerkadresse", NetAddressText(oInv.Seller));
            AddField(oRows, "Kontaktperson", oInv.Seller.ContactName);
            AddField(oRows, "Telefon (Kontakt)", oInv.Seller.ContactPhone);
            AddField(oRows, "E-Mail (Kontakt)", oInv.Seller.ContactEmail);

            // ---------------------------------------------------------------
            //  Informationen zum Kaeufer
            // ---------------------------------------------------------------
            AddSection(oRows, "Informationen zum Käufer");
            AddField(oRows, "Kundenkennung", oInv.Buyer.CustomerId);
            AddField(oRows, "Firmenname", oInv.Buyer.CompanyName);
            AddField(oRows, "Käufername", oInv.Buyer.TradeName);
            AddField(oRows, "Adresszeile 1", oInv.Buyer.StreetLine);
            AddField(oRows, "PLZ", oInv.Buyer.PostalCode);
            AddField(oRows, "Ort", oInv.Buyer.City);
            AddField(oRows, "Land", CodeLists.CountryText(oInv.Buyer.CountryCode));
            AddField(oRows, "Netzwerkadresse", NetAddressText(oInv.Buyer));

            // ---------------------------------------------------------------
            //  Lieferanschrift (optional)
            // ---------------------------------------------------------------
            if (oInv.HasShipTo)
            {
                // This whole section, heading included, appears only when HasShipTo is set;
                // without the flag no delivery address rows appear even if ShipTo has values.
                AddSection(oRows, "Lieferanschrift");
                AddField(oRows, "Firmenname", oInv.ShipTo.CompanyName);
                AddField(oRows, "Adresszeile 1", oInv.ShipTo.StreetLine);
                AddField(oRows, "PLZ", oInv.ShipTo.PostalCode);
                AddField(oRows, "Ort", oInv.ShipTo.City);
                AddField(oRows, "Land", CodeLists.CountryText(oInv.ShipTo.CountryCode));
            }

            // ---------------------------------------------------------------
            //  Allgemeine Angaben
            // ---------------------------------------------------------------
            AddSection(oRows, "Allgemeine Angaben");
            AddField(oRows, "Prozesskennung", oInv.ProcessId);
            AddField(oRows, "Spezifikationskennung", oInv.SpecificationId);
            // Labels are built by concatenation: "Rechnung" + "sart" gives "Rechnungsart", and
            // "Gutschrift" + "snummer" gives "Gutschriftsnummer".
            AddField(oRows, cKind + "sart", oInv.TypeCodeText);
            AddField(oRows, cKind + "sdatum", oInv.IssueDate);
            AddField(oRows, cKind + "snummer", oInv.InvoiceNumber);
            AddField(oRows, cKind + "swährung", oInv.CurrencyText);
            AddField(oRows, "Fälligkeitsdatum", oInv.DueDate);
            AddField(oRows, "Lieferdatum", oInv.DeliveryDate);
            AddField(oRows, "Auftragsnummer", oInv.OrderId);
            AddField(oRows, "Bestellreferenz", oInv.OrderReference);
            AddField(oRows, "Käuferreferenz", oInv.BuyerReference);

            // ---------------------------------------------------------------
            //  Positionen
            // ---------------------------------------------------------------
            int nPos = 0;
            // Lines appear in the order of oInv.Lines. nPos is a 1-based running count used only
            // as a fallback heading number.
            foreach (InvoiceLineItem oLine in oInv.Lines)
            {
                nPos++;
                // The heading uses the line's own id when it is non-empty, otherwise the running
                // count; for example, a third line with an empty LineId becomes "Rechnungsposition
                // 3".
                AddSection(oRows, cKind + "sposition " + FirstNonEmptyLocal(oLine.LineId, nPos.ToString()));
                AddSubTitle(oRows, "Artikeldetails");
                AddField(oRows, "Artikelnummer", oLine.ItemNumber);
                AddField(oRows, "Bezeichnung", oLine.ItemName);
                AddField(oRows, "Beschreibung", oLine.ItemDescription);
                AddField(oRows, "Notiz zur Position", oLine.LineNote);
                AddField(oRows, "Umsatzsteuercode", CodeLists.TaxCategoryText(oLine.TaxCategoryCode));
                AddField(oRows, "Umsatzsteuersatz", CodeLists.FormatPercent(oLine.TaxPercent));
                AddField(oRows, "Ursprungsland", CodeLists.CountryText(oLine.OriginCountryCode));
                AddField(oRows, "Warenklassifikationscode", CodeLists.FormatCommodityCode(oLine.CommodityCode, oLine.CommodityListId));

                // The properties subtitle is added only when there is at least one property. Each
                // property's name becomes the label, and properties with empty values are dropped
                // by AddField.
                if (oLine.Properties.Count > 0)
                {
                    AddSubTitle(oRows, "Artikeleigenschaften");
                    foreach (NameValue oProp in oLine.Properties)
                    {
                        AddField(oRows, oProp.Name, oProp.Value);
                    }
                }

                // Unlike the properties and allowance blocks, this subtitle is always added, even
                // if every price field below is empty.
                AddSubTitle(oRows, "Preiseinzelheiten");
                AddField(oRows, "Preiseinheit je", CodeLists.FormatQuantity(oLine.BaseQuantity));
                AddField(oRows, "Mengeneinheit", CodeLists.UnitText(oLine.BaseUnitCode));
                AddField(oRows, "Einzelpreis (netto)", CodeLists.FormatMoney(oLine.UnitPriceAmount, oInv.Currency));
                AddField(oRows, "Artikelmenge", CodeLists.FormatQuantity(oLine.BilledQuantity));
                AddField(oRows, "Artikelmengeneinheit", CodeLists.UnitText(oLine.BilledUnitCode));
                AddField(oRows, "Gesamtpreis (netto)", CodeLists.FormatMoney(oLine.LineTotalAmount, oInv.Currency));

                // Line-level allowances and charges use a five-column table whose header matches
                // the five cells passed to AddTableRow. Table cells are not filtered, so empty
                // values still produce a row.
                if (oLine.AllowanceCharges.Count > 0)
                {
                    AddSubTitle(oRows, "Rabatte / Zuschl" + Ux.AE_LO + "ge zur Position");
                    AddTableHeader(oRows, "Art", "Grund", "Grundbetrag", "Prozent", "Betrag");
                    foreach (AllowanceChargeItem oAc in oLine.AllowanceCharges)
                    {
                        AddTableRow(oRows,
                            oAc.KindText,
                            AllowanceChargeReasonText(oAc),
                            CodeLists.FormatMoney(oAc.BaseAmount, oInv.Currency),
                            CodeLists.FormatPercent(oAc.Percent),
                            CodeLists.FormatMoney(oAc.Amount, oInv.Currency));
                    }
                }
            }

            // ---------------------------------------------------------------
            //  Zahlungsinformationen
            // ---------------------------------------------------------------
            AddSection(oRows, "Zahlungsinformationen");
            // The due date is listed here as well as under general data, so it appears twice when
            // set.
            AddField(oRows, "Fälligkeitsdatum", oInv.DueDate);
            AddField(oRows, "Zahlungsmethode", oInv.PaymentMeansText);
            AddField(oRows, "Verwendungszweck", oInv.PaymentId);
            AddField(oRows, "Zahlungsbedingungen", oInv.PaymentTermsNote);
            // The transfer subsection depends only on IBAN or account holder. A BIC on its own
            // does not open it and is then not shown.
            if (!String.IsNullOrEmpty(oInv.Iban) || !String.IsNullOrEmpty(oInv.AccountName))
            {
                AddSubTitle(oRows, "Überweisung");
                AddField(oRows, "Kontoinhaber", oInv.AccountName);
                AddField(oRows, "IBAN", oInv.Iban);
                AddField(oRows, "BIC", oInv.Bic);
            }

            // ---------------------------------------------------------------
            //  Gesamtbetraege
            // ---------------------------------------------------------------
            AddSection(oRows, "Gesamtbeträge");
            // Document-level allowances and charges are placed between the line sum row and the
            // net total row, and only when at least one exists.
            AddField(oRows, "Summe Positionen", CodeLists.FormatMoney(oInv.LineTotalAmount, oInv.Currency));
            if (oInv.AllowanceCharges.Count > 0)
            {
                AddSubTitle(oRows, "Rabatte / Zuschl" + Ux.AE_LO + "ge");
                AddTableHeader(oRows, "Art", "Grund", "Grundbetrag", "Prozent", "Betrag");
                foreach (AllowanceChargeItem oAc in oInv.AllowanceCharges)
                {
                    AddTableRow(oRows,
                        oAc.KindText,
                        AllowanceChargeReasonText(oAc),
                        CodeLists.FormatMoney(oAc.BaseAmount, oInv.Currency),
                        CodeLists.FormatPercent(oAc.Percent),
                        CodeLists.FormatMoney(oAc.Amount, oInv.Currency));
                }
                // The spacer separates the table from the following totals rows and is only added
                // when the table exists.
                AddSpacer(oRows, 6);
            }
            AddField(oRows, "Gesamtbetrag (netto)", CodeLists.FormatMoney(oInv.TaxExclusiveAmount, oInv.Currency));
            AddField(oRows, "Umsatzsteuer", CodeLists.FormatMoney(oInv.TaxAmount, oInv.Currency));
            AddField(oRows, "Gesamtbetrag (brutto)", CodeLists.FormatMoney(oInv.TaxInclusiveAmount, oInv.Currency));
            AddField(oRows, "Gezahlter Betrag", CodeLists.FormatMoney(oInv.PrepaidAmount, oInv.Currency));
            AddField(oRows, "Rundungskorrektur", CodeLists.FormatMoney(oInv.RoundingAmount, oInv.Currency));
            AddField(oRows, "Fälliger Betrag", CodeLists.FormatMoney(oInv.PayableAmount, oInv.Currency));

            // The tax breakdown gets its own section and is skipped entirely when the list is
            // empty. The category code is shown as is here, while the line items pass theirs
            // through CodeLists.TaxCategoryText.
            if (oInv.TaxBreakdown.Count > 0)
            {
                AddSection(oRows, "Aufschlüsselung Umsatzsteuer");
                AddTableHeader(oRows, "USt.-Satz", "USt.-Code", "Grundwert", "Steuer", "Ausnahmegrund");
                foreach (TaxBreakdownRow oRow in oInv.TaxBreakdown)
                {
                    AddTableRow(oRows,
                        CodeLists.FormatPercent(oRow.RatePercent),
                        oRow.CategoryCode,
                        CodeLists.FormatMoney(oRow.BasisAmount, oInv.Currency),
                        CodeLists.FormatMoney(oRow.TaxAmount, oInv.Currency),
                        oRow.ExemptionReason);
                }
            }

            // The note section is guarded here so that its heading and subtitle never appear
            // without text; AddNote's own empty check would only drop the note row itself.
            if (!String.IsNullOrEmpty(oInv.Note))
            {
                AddSection(oRows, "Weitere Informationen");
                AddSubTitle(oRows, "Notiz zur " + cKind);
                AddNote(oRows, oInv.Note);
            }

            // The closing block is always appended: a 10-unit gap, a divider row and the fixed
            // disclaimer naming the source format.
            AddSpacer(oRows, 10);
            AddDivider(oRows);
            // FormatText yields "UBL", "CII" or "unbekannt" for any other enum value.
            AddNote(oRows, "Hinweis zur Verarbeitung: Dieses Dokument wurde automatisch aus der XML-Datei der XRechnung erzeugt und stellt lediglich eine vereinfachte visuelle Darstellung der enthaltenen Angaben dar. Maßgebend ist ausschließlich die zugrundeliegende XML-Datei (" + FormatText(oInv.SourceFormat) + ").");

            return oRows;
        }

        /// <summary>
        /// Returns cA unless it is null or empty, in which case cB is returned unchanged, even if
        /// it is empty too.
        /// </summary>
        private static String FirstNonEmptyLocal(String cA, String cB)
        {
            if (String.IsNullOrEmpty(cA))
            {
                return cB;
            }
            return cA;
        }

        /// <summary>
        /// Only the two named formats get their short name; any other value falls through to
        /// "unbekannt".
        /// </summary>
        private static String FormatText(InvoiceSourceFormat nFmt)
        {
            if (nFmt == InvoiceSourceFormat.UBL)
            {
                return "UBL";
            }
            if (nFmt == InvoiceSourceFormat.CII)
            {
                return "CII";
            }
            return "unbekannt";
        }

        /// <summary>
        /// An empty id gives an empty string, which AddField then drops. An id without a scheme is
        /// returned alone. With id "12345" and scheme "EM", the result is "12345", a line break,
        /// and "Schema: EM (Electronic mail)".
        /// </summary>
        private static String NetAddressText(PartyInfo oParty)
        {
            if (String.IsNullOrEmpty(oParty.EndpointId))
            {
                return "";
            }
            if (String.IsNullOrEmpty(oParty.EndpointScheme))
            {
                return oParty.EndpointId;
            }
            return oParty.EndpointId + Environment.NewLine + "Schema: " + SchemeText(oParty.EndpointScheme);
        }

        /// <summary>
        /// Only "EM" gets an explanatory suffix; every other scheme code is shown as it is.
        /// </summary>
        private static String SchemeText(String cScheme)
        {
            if (cScheme == "EM")
            {
                return "EM (Electronic mail)";
            }
            return cScheme;
        }

        /// <summary>
        /// Combines reason text and reason code: with reason "A" and code "B" the result is "A
        /// (B)". With only one present, that one is returned. With neither, ReasonCode is returned
        /// as is, which may be null or empty and still becomes a table cell.
        /// </summary>
        private static String AllowanceChargeReasonText(AllowanceChargeItem oAc)
        {
            if (String.IsNullOrEmpty(oAc.Reason))
            {
                return oAc.ReasonCode;
            }
            if (String.IsNullOrEmpty(oAc.ReasonCode))
            {
                return oAc.Reason;
            }
            return oAc.Reason + " (" + oAc.ReasonCode + ")";
        }

        /// <summary>
        /// Main title rows carry only a caption and get no spacer before them, so they fit at the
        /// start of the list.
        /// </summary>
        private static void AddMainTitle(List<Row> oRows, String cText)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.MainTitle;
            oRow.Caption = cText;
            oRows.Add(oRow);
        }

        // Fuehrt das Ergebnis der EN16931-Pruefung samt den einzelnen
        // Beanstandungen als eigenen Block direkt unter dem Titel auf.
        private static void AddValidationBlock(List<Row> oRows, Invoice oInv)
        {
            List<ValidationIssue> oIssues = InvoiceValidator.Validate(oInv);
            int nErrors = 0;
            int nWarnings = 0;
            // Every issue whose severity is not Error is counted as a warning, so any other
            // severity level is tallied with the warnings.
            foreach (ValidationIssue oIssue in oIssues)
            {
                if (oIssue.Severity == ValidationSeverity.Error)
                {
                    nErrors++;
                }
                else
                {
                    nWarnings++;
                }
            }

            String cStatus;
            int nStatusSeverity;
            // Status severity follows the worst finding: 2 with any error, 1 with only warnings, 0
            // with none. For example, 2 errors and 1 warning produce "- EN16931-Prüfung: 2 Fehler
            // und 1 Hinweis(e) gefunden (Kernregelsatz, siehe Details unten)." with severity 2.
            if (nErrors > 0)
            {
                nStatusSeverity = 2;
                cStatus = "- EN16931-Prüfung: " + nErrors.ToString() + " Fehler";
                if (nWarnings > 0)
                {
                    cStatus += " und " + nWarnings.ToString() + " Hinweis(e)";
                }
                cStatus += " gefunden (Kernregelsatz, siehe Details unten).";
            }
            else if (nWarnings > 0)
            {
                nStatusSeverity = 1;
                cStatus = "- EN16931-Prüfung: " + nWarnings.ToString() + " Hinweis(e) gefunden (Kernregelsatz, siehe Details unten).";
            }
            else
            {
                nStatusSeverity = 0;
                cStatus = "- EN16931-Prüfung: keine Beanstandungen im geprüften Kernregelsatz gefunden.";
            }

            AddSpacer(oRows, 4);
            AddStatusRow(oRows, cStatus, nStatusSeverity);

            // Issues are listed in the validator's order, each as a field row with the rule id as
            // label and the message as value. The same 2/1 mapping marks each row individually.
            if (oIssues.Count > 0)
            {
                AddSpacer(oRows, 4);
                foreach (ValidationIssue oIssue in oIssues)
                {
                    int nSev = oIssue.Severity == ValidationSeverity.Error ? 2 : 1;
                    // AddIssueField does not skip empty values, unlike AddField, so every issue
                    // produces a row.
                    AddIssueField(oRows, oIssue.RuleId, oIssue.Message, nSev);
                }
            }
        }

        /// <summary>
        /// Status rows carry the caption and a severity but no label or value.
        /// </summary>
        private static void AddStatusRow(List<Row> oRows, String cText, int nSeverity)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.ValidationStatus;
            oRow.Caption = cText;
            oRow.IssueSeverity = nSeverity;
            oRows.Add(oRow);
        }

        /// <summary>
        /// Works like AddField but always appends, and also sets IssueSeverity so a renderer can
        /// mark the row.
        /// </summary>
        private static void AddIssueField(List<Row> oRows, String cLabel, String cValue, int nSeverity)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.FieldRow;
            oRow.Label = cLabel;
            oRow.Value = cValue;
            oRow.IssueSeverity = nSeverity;
            oRows.Add(oRow);
        }

        /// <summary>
        /// The 14-unit gap comes before the heading, not after it, and only when rows already
        /// exist, so this method never starts a list with a spacer.
        /// </summary>
        private static void AddSection(List<Row> oRows, String cText)
        {
            if (oRows.Count > 0)
            {
                AddSpacer(oRows, 14);
            }
            Row oRow = new Row();
            oRow.Kind = RowKind.SectionTitle;
            oRow.Caption = cText;
            oRows.Add(oRow);
        }

        /// <summary>
        /// Subtitles always get a 6-unit gap first, even when they directly follow a section
        /// heading.
        /// </summary>
        private static void AddSubTitle(List<Row> oRows, String cText)
        {
            AddSpacer(oRows, 6);
            Row oRow = new Row();
            oRow.Kind = RowKind.SubTitle;
            oRow.Caption = cText;
            oRows.Add(oRow);
        }

        /// <summary>
        /// Null or empty values produce no row at all. This is how optional invoice data is hidden
        /// without a check at each call site.
        /// </summary>
        private static void AddField(List<Row> oRows, String cLabel, String cValue)
        {
            if (String.IsNullOrEmpty(cValue))
            {
                return;
            }
            Row oRow = new Row();
            oRow.Kind = RowKind.FieldRow;
            oRow.Label = cLabel;
            oRow.Value = cValue;
            oRows.Add(oRow);
        }

        /// <summary>
        /// Empty text is skipped. Note rows store their text in Caption rather than Value.
        /// </summary>
        private static void AddNote(List<Row> oRows, String cText)
        {
            if (String.IsNullOrEmpty(cText))
            {
                return;
            }
            Row oRow = new Row();
            oRow.Kind = RowKind.NoteText;
            oRow.Caption = cText;
            oRows.Add(oRow);
        }

        /// <summary>
        /// Divider rows carry no text, only their kind.
        /// </summary>
        private static void AddDivider(List<Row> oRows)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.Divider;
            oRows.Add(oRow);
        }

        /// <summary>
        /// GapSize holds the height passed in; Build uses 4, 6, 10 and 14.
        /// </summary>
        private static void AddSpacer(List<Row> oRows, float nHeight)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.Spacer;
            oRow.GapSize = nHeight;
            oRows.Add(oRow);
        }

        /// <summary>
        /// Header and data rows both carry exactly five cells in call order, so callers must keep
        /// header and row columns aligned by position.
        /// </summary>
        private static void AddTableHeader(List<Row> oRows, String c1, String c2, String c3, String c4, String c5)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.TableHeader;
            oRow.Cells = new List<String>();
            oRow.Cells.Add(c1);
            oRow.Cells.Add(c2);
            oRow.Cells.Add(c3);
            oRow.Cells.Add(c4);
            oRow.Cells.Add(c5);
            oRows.Add(oRow);
        }

        /// <summary>
        /// Cells are stored as given, including null or empty strings, so every call yields a row
        /// with five cells.
        /// </summary>
        private static void AddTableRow(List<Row> oRows, String c1, String c2, String c3, String c4, String c5)
        {
            Row oRow = new Row();
            oRow.Kind = RowKind.TableRow;
            oRow.Cells = new List<String>();
            oRow.Cells.Add(c1);
            oRow.Cells.Add(c2);
            oRow.Cells.Add(c3);
            oRow.Cells.Add(c4);
            oRow.Cells.Add(c5);
            oRows.Add(oRow);
        }
    }
}
