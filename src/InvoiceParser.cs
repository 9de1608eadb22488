/*
 * Turns an XML e-invoice into an Invoice model and picks one of two read paths from the root
 * element: CII when the root namespace contains CrossIndustryInvoice, UBL when the root's local
 * name is Invoice or CreditNote. Each path builds a namespace manager that binds fixed prefixes to
 * the constant URIs. It then fills header, party, delivery, payment, totals, tax breakdown,
 * allowance/charge and line fields through the Text and Attr helpers, which return empty strings
 * for absent nodes instead of throwing. FirstNonEmpty supplies fallbacks and defaults such as "0"
 * for optional totals. ParseFile and ParseDocument build a new Invoice on each call, and the class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace XReViewer
{
	/// <summary>
	/// Liest UBL-2-XML (Invoice/CreditNote) und CII-XML (CrossIndustryInvoice) ein und liefert ein Invoice-Modell.
	/// Zahlenwerte werden unveraendert als Texte uebernommen.
	/// </summary>
	public static class InvoiceParser
	{
		/// <summary>
		/// The XPath prefixes below resolve through the namespace managers built from these URIs,
		/// not through the prefixes written in the input, so a file that uses other prefixes for
		/// the same URIs still matches.
		/// </summary>
		const string NS_CBC = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
		const string NS_CAC = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
		/// <summary>
		/// rsm is used only for the root's direct children, ram for the nested business elements,
		/// and udt for date strings and indicators.
		/// </summary>
		const string NS_RSM = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
		const string NS_RAM = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
		const string NS_UDT = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

		/// <summary>
		/// Loads the whole file into an XmlDocument, so a missing file or malformed XML throws from
		/// Load before any parsing. SourceFileName is set only on this path, after ParseDocument
		/// returns.
		/// </summary>
		public static Invoice ParseFile(string cFileName)
		{
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(cFileName);
			Invoice oInvoice = ParseDocument(oDoc);
			oInvoice.SourceFileName = cFileName;
			return oInvoice;
		}

		public static Invoice ParseDocument(XmlDocument oDoc)
		{
			// Checked first because both tests below read the root's namespace and local name.
			if (oDoc.DocumentElement == null)
			{
				throw new Exception("Die Datei enthält kein gültiges XML-Wurzelelement.");
			}
			string ns = oDoc.DocumentElement.NamespaceURI;
			string local = oDoc.DocumentElement.LocalName;

			// The CII test is a substring match on the namespace URI and ignores the local name.
			// The UBL test looks only at the local name, so a root named Invoice or CreditNote in
			// any namespace is sent to ParseUbl.
			if (ns.IndexOf("CrossIndustryInvoice") >= 0)
			{
				return ParseCii(oDoc);
			}
			if (local == "Invoice" || local == "CreditNote")
			{
				return ParseUbl(oDoc);
			}
			throw new Exception("Unbekanntes XML-Format. Es wird weder UBL (Invoice/CreditNote) noch CII (CrossIndustryInvoice) erkannt.");
		}

		/// <summary>
		/// Sucht einen Kindknoten per relativem XPath und gibt den Text zurueck ('' falls nicht vorhanden).
		/// </summary>
		static string Text(XmlNode oNode, string cXPath, XmlNamespaceManager oNsm)
		{
			if (oNode == null)
			{
				return "";
			}
			XmlNode oFound = oNode.SelectSingleNode(cXPath, oNsm);
			if (oFound == null)
			{
				return "";
			}
			return oFound.InnerText.Trim();
		}

		/// <summary>
		/// Liest ein Attribut aus dem ersten Knoten, der auf den XPath passt.
		/// </summary>
		static string Attr(XmlNode oNode, string cXPath, string cAttrName, XmlNamespaceManager oNsm)
		{
			if (oNode == null)
			{
				return "";
			}
			XmlNode oFound = oNode.SelectSingleNode(cXPath, oNsm);
			if (oFound == null || oFound.Attributes == null)
			{
				return "";
			}
			XmlAttribute oAttr = oFound.Attributes[cAttrName];
			if (oAttr == null)
			{
				return "";
			}
			return oAttr.Value.Trim();
		}

		/// <summary>
		/// Only null or "" count as empty, and Text and Attr already trim whitespace-only values to
		/// "". Example: FirstNonEmpty("", "0") gives "0", while FirstNonEmpty("12.50", "0") gives
		/// "12.50".
		/// </summary>
		static string FirstNonEmpty(string cA, string cB)
		{
			if (string.IsNullOrEmpty(cA))
			{
				return cB;
			}
			return cA;
		}

		// -----------------------------------------------------------------
		// UBL-2-Invoice / -CreditNote
		// -----------------------------------------------------------------
		static XmlNamespaceManager MakeUblNsm(XmlDocument oDoc)
		{
			// A new manager is built for each parse with only the cbc and cac prefixes registered,
			// so every UBL XPath below has to use exactly these two.
			XmlNamespaceManager oNsm = new XmlNamespaceManager(oDoc.NameTable);
			oNsm.AddNamespace("cbc", NS_CBC);
			oNsm.AddNamespace("cac", NS_CAC);
			return oNsm;
		}

		/// <summary>
		/// Every value is read relative to the root through child-axis paths, so only elements at
		/// the stated nesting are found. Header, party, delivery, payment and totals queries take
		/// the first match in document order. Tax subtotals, allowance/charges, lines and item
		/// properties are collected from all matches.
		/// </summary>
		static Invoice ParseUbl(XmlDocument oDoc)
		{
			XmlNamespaceManager oNsm = MakeUblNsm(oDoc);
			XmlNode oRoot = oDoc.DocumentElement;
			Invoice oInv = new Invoice();
			oInv.SourceFormat = InvoiceSourceFormat.UBL;

			// Kopfdaten des Dokuments
			oInv.SpecificationId = Text(oRoot, "cbc:CustomizationID", oNsm);
			oInv.ProcessId = Text(oRoot, "cbc:ProfileID", oNsm);
			oInv.InvoiceNumber = Text(oRoot, "cbc:ID", oNsm);
			oInv.IssueDate = CodeLists.FormatIsoDate(Text(oRoot, "cbc:IssueDate", oNsm));
			oInv.DueDate = CodeLists.FormatIsoDate(Text(oRoot, "cbc:DueDate", oNsm));
			oInv.TypeCode = Text(oRoot, "cbc:InvoiceTypeCode", oNsm);
			// A credit note carries CreditNoteTypeCode instead of InvoiceTypeCode, so the second
			// element is read only when the first is absent or empty.
			if (oInv.TypeCode == "")
			{
				oInv.TypeCode = Text(oRoot, "cbc:CreditNoteTypeCode", oNsm);
			}
			oInv.TypeCodeText = CodeLists.InvoiceTypeText(oInv.TypeCode);
			// Only the first cbc:Note is taken. The CII path, by contrast, joins all notes.
			oInv.Note = Text(oRoot, "cbc:Note", oNsm);
			oInv.Currency = Text(oRoot, "cbc:DocumentCurrencyCode", oNsm);
			oInv.CurrencyText = CodeLists.CurrencyText(oInv.Currency);
			oInv.BuyerReference = Text(oRoot, "cbc:BuyerReference", oNsm);
			oInv.OrderReference = Text(oRoot, "cac:OrderReference/cbc:ID", oNsm);
			oInv.OrderId = Text(oRoot, "cac:OrderReference/cbc:SalesOrderID", oNsm);

			// Parteien
			oInv.Seller = ParseUblParty(oRoot.SelectSingleNode("cac:AccountingSupplierParty/cac:Party", oNsm), oNsm);
			// ParseUblParty returns a fresh PartyInfo even when the party node is missing, so
			// Buyer is not null here and the CustomerId assignment below can use it.
			oInv.Buyer = ParseUblParty(oRoot.SelectSingleNode("cac:AccountingCustomerParty/cac:Party", oNsm), oNsm);
			// The buyer's CustomerId comes from the first PartyIdentification ID, separately from
			// the other party fields.
			oInv.Buyer.CustomerId = Text(oRoot, "cac:AccountingCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID", oNsm);

			// Lieferung
			oInv.DeliveryDate = CodeLists.FormatIsoDate(Text(oRoot, "cac:Delivery/cbc:ActualDeliveryDate", oNsm));
			// Only the first Delivery element is used, both for the date above and for the ship-to
			// data. Without a Delivery element, ShipTo and HasShipTo are not assigned at all.
			XmlNode oDelivery = oRoot.SelectSingleNode("cac:Delivery", oNsm);
			if (oDelivery != null)
			{
				PartyInfo oShip = new PartyInfo();
				oShip.CompanyName = Text(oDelivery, "cac:DeliveryParty/cac:PartyName/cbc:Name", oNsm);
				// Only one name is read for the delivery party, so the trade name mirrors it.
				oShip.TradeName = oShip.CompanyName;
				oShip.StreetLine = Text(oDelivery, "cac:DeliveryLocation/cac:Address/cbc:StreetName", oNsm);
				oShip.PostalCode = Text(oDelivery, "cac:DeliveryLocation/cac:Address/cbc:PostalZone", oNsm);
				oShip.City = Text(oDelivery, "cac:DeliveryLocation/cac:Address/cbc:CityName", oNsm);
				oShip.CountryCode = Text(oDelivery, "cac:DeliveryLocation/cac:Address/cac:Country/cbc:IdentificationCode", oNsm);
				oInv.ShipTo = oShip;
				// HasShipTo follows PartyInfo.IsEmpty of the assembled ship-to data, not the mere
				// presence of a Delivery element.
				oInv.HasShipTo = !oShip.IsEmpty;
			}

			// Zahlung
			oInv.PaymentMeansCode = Text(oRoot, "cac:PaymentMeans/cbc:PaymentMeansCode", oNsm);
			// All payment fields come from the first PaymentMeans element. The IBAN is the ID of
			// its PayeeFinancialAccount, and the BIC is the ID of that account's
			// FinancialInstitutionBranch.
			oInv.PaymentMeansText = CodeLists.PaymentMeansText(oInv.PaymentMeansCode);
			oInv.PaymentId = Text(oRoot, "cac:PaymentMeans/cbc:PaymentID", oNsm);
			oInv.Iban = Text(oRoot, "cac:PaymentMeans/cac:PayeeFinancialAccount/cbc:ID", oNsm);
			oInv.AccountName = Text(oRoot, "cac:PaymentMeans/cac:PayeeFinancialAccount/cbc:Name", oNsm);
			oInv.Bic = Text(oRoot, "cac:PaymentMeans/cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch/cbc:ID", oNsm);
			oInv.PaymentTermsNote = Text(oRoot, "cac:PaymentTerms/cbc:Note", oNsm);

			// Summen
			oInv.TaxAmount = Text(oRoot, "cac:TaxTotal/cbc:TaxAmount", oNsm);
			// TaxAmount above comes from the first TaxTotal only. Amounts are kept as trimmed
			// element text with no parsing or rounding. The totals that have no default stay ""
			// when missing, while allowance, charge, prepaid and rounding totals fall back to "0".
			oInv.LineTotalAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:LineExtensionAmount", oNsm);
			oInv.AllowanceTotalAmount = FirstNonEmpty(Text(oRoot, "cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount", oNsm), "0");
			oInv.ChargeTotalAmount = FirstNonEmpty(Text(oRoot, "cac:LegalMonetaryTotal/cbc:ChargeTotalAmount", oNsm), "0");
			oInv.TaxExclusiveAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount", oNsm);
			oInv.TaxInclusiveAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount", oNsm);
			oInv.PrepaidAmount = FirstNonEmpty(Text(oRoot, "cac:LegalMonetaryTotal/cbc:PrepaidAmount", oNsm), "0");
			oInv.RoundingAmount = FirstNonEmpty(Text(oRoot, "cac:LegalMonetaryTotal/cbc:PayableRoundingAmount", oNsm), "0");
			oInv.PayableAmount = Text(oRoot, "cac:LegalMonetaryTotal/cbc:PayableAmount", oNsm);

			// Dokumentweite Zu-/Abschlaege
			oInv.AllowanceCharges = ParseUblAllowanceCharges(oRoot, oNsm);

			// USt-Aufschluesselung (dokumentweit)
			XmlNodeList oSubtotals = oRoot.SelectNodes("cac:TaxTotal/cac:TaxSubtotal", oNsm);
			// Subtotals are gathered from every TaxTotal, giving one TaxBreakdownRow per
			// TaxSubtotal in document order.
			foreach (XmlNode oSub in oSubtotals)
			{
				TaxBreakdownRow oRow = new TaxBreakdownRow();
				oRow.BasisAmount = Text(oSub, "cbc:TaxableAmount", oNsm);
				oRow.TaxAmount = Text(oSub, "cbc:TaxAmount", oNsm);
				oRow.CategoryCode = Text(oSub, "cac:TaxCategory/cbc:ID", oNsm);
				oRow.RatePercent = Text(oSub, "cac:TaxCategory/cbc:Percent", oNsm);
				oRow.ExemptionReason = Text(oSub, "cac:TaxCategory/cbc:TaxExemptionReason", oNsm);
				oInv.TaxBreakdown.Add(oRow);
			}

			// Positionen (InvoiceLine bzw. CreditNoteLine)
			string cLineXPath = "cac:InvoiceLine";
			// Invoice lines are tried first. Only when there are none does the code switch both
			// the line path and the quantity element to the credit-note names, so a file holding
			// both kinds yields only its InvoiceLine elements.
			string cQtyXPath = "cbc:InvoicedQuantity";
			XmlNodeList oLines = oRoot.SelectNodes(cLineXPath, oNsm);
			if (oLines.Count == 0)
			{
				cLineXPath = "cac:CreditNoteLine";
				cQtyXPath = "cbc:CreditedQuantity";
				oLines = oRoot.SelectNodes(cLineXPath, oNsm);
			}
			foreach (XmlNode oLine in oLines)
			{
				InvoiceLineItem oItem = new InvoiceLineItem();
				oItem.LineId = Text(oLine, "cbc:ID", oNsm);
				oItem.LineNote = Text(oLine, "cbc:Note", oNsm);
				oItem.BilledQuantity = Text(oLine, cQtyXPath, oNsm);
				// The unit is the unitCode attribute of the same quantity element whose text gives
				// the amount.
				oItem.BilledUnitCode = Attr(oLine, cQtyXPath, "unitCode", oNsm);
				oItem.LineTotalAmount = Text(oLine, "cbc:LineExtensionAmount", oNsm);
				oItem.ItemName = Text(oLine, "cac:Item/cbc:Name", oNsm);
				oItem.ItemDescription = Text(oLine, "cac:Item/cbc:Description", oNsm);
				oItem.ItemNumber = Text(oLine, "cac:Item/cac:SellersItemIdentification/cbc:ID", oNsm);
				oItem.TaxCategoryCode = Text(oLine, "cac:Item/cac:ClassifiedTaxCategory/cbc:ID", oNsm);
				oItem.TaxPercent = Text(oLine, "cac:Item/cac:ClassifiedTaxCategory/cbc:Percent", oNsm);
				oItem.OriginCountryCode = Text(oLine, "cac:Item/cac:OriginCountry/cbc:IdentificationCode", oNsm);
				oItem.CommodityCode = Text(oLine, "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode", oNsm);
				// Both the code and its listID come from the first ItemClassificationCode of the
				// item.
				oItem.CommodityListId = Attr(oLine, "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode", "listID", oNsm);
				oItem.UnitPriceAmount = Text(oLine, "cac:Price/cbc:PriceAmount", oNsm);
				oItem.BaseQuantity = Text(oLine, "cac:Price/cbc:BaseQuantity", oNsm);
				// BaseUnitCode falls back to "C62" when the attribute is missing, while
				// BaseQuantity stays "". The CII path also defaults the quantity, to "1".
				oItem.BaseUnitCode = FirstNonEmpty(Attr(oLine, "cac:Price/cbc:BaseQuantity", "unitCode", oNsm), "C62");
				// AllowanceCharge entries directly under the line come first, then those under its
				// Price. A line without Price gets an empty list from ParseUblAllowanceCharges, so
				// AddRange adds nothing.
				oItem.AllowanceCharges = ParseUblAllowanceCharges(oLine, oNsm);
				oItem.AllowanceCharges.AddRange(ParseUblAllowanceCharges(oLine.SelectSingleNode("cac:Price", oNsm), oNsm));
				// Each AdditionalItemProperty becomes one NameValue, with "" for a missing Name or
				// Value. Duplicate names are kept in their document order.
				XmlNodeList oProps = oLine.SelectNodes("cac:Item/cac:AdditionalItemProperty", oNsm);
				foreach (XmlNode oProp in oProps)
				{
					string cPropName = Text(oProp, "cbc:Name", oNsm);
					string cPropValue = Text(oProp, "cbc:Value", oNsm);
					oItem.Properties.Add(new NameValue(cPropName, cPropValue));
				}
				oInv.Lines.Add(oItem);
			}
			return oInv;
		}

		/// <summary>
		/// A null party yields an empty PartyInfo rather than null, and ParseUbl relies on this
		/// when it sets Buyer.CustomerId.
		/// </summary>
		static PartyInfo ParseUblParty(XmlNode oParty, XmlNamespaceManager oNsm)
		{
			PartyInfo oInfo = new PartyInfo();
			if (oParty == null)
			{
				return oInfo;
			}
			// CompanyName prefers the legal RegistrationName and TradeName prefers PartyName, each
			// falling back to the other. Example: with only RegistrationName "X", both become "X";
			// with only PartyName "Y", both become "Y".
			oInfo.CompanyName = FirstNonEmpty(Text(oParty, "cac:PartyLegalEntity/cbc:RegistrationName", oNsm),
				Text(oParty, "cac:PartyName/cbc:Name", oNsm));
			oInfo.TradeName = FirstNonEmpty(Text(oParty, "cac:PartyName/cbc:Name", oNsm), oInfo.CompanyName);
			oInfo.StreetLine = Text(oParty, "cac:PostalAddress/cbc:StreetName", oNsm);
			oInfo.PostalCode = Text(oParty, "cac:PostalAddress/cbc:PostalZone", oNsm);
			oInfo.City = Text(oParty, "cac:PostalAddress/cbc:CityName", oNsm);
			oInfo.CountryCode = Text(oParty, "cac:PostalAddress/cac:Country/cbc:IdentificationCode", oNsm);
			oInfo.VatId = Text(oParty, "cac:PartyTaxScheme/cbc:CompanyID", oNsm);
			oInfo.RegistrationId = Text(oParty, "cac:PartyLegalEntity/cbc:CompanyID", oNsm);
			oInfo.LegalInfo = Text(oParty, "cac:PartyLegalEntity/cbc:CompanyLegalForm", oNsm);
			oInfo.EndpointId = Text(oParty, "cbc:EndpointID", oNsm);
			// EndpointScheme is the schemeID attribute of the same first EndpointID element.
			oInfo.EndpointScheme = Attr(oParty, "cbc:EndpointID", "schemeID", oNsm);
			oInfo.ContactName = Text(oParty, "cac:Contact/cbc:Name", oNsm);
			oInfo.ContactPhone = Text(oParty, "cac:Contact/cbc:Telephone", oNsm);
			oInfo.ContactEmail = Text(oParty, "cac:Contact/cbc:ElectronicMail", oNsm);
			return oInfo;
		}

		/// <summary>
		/// Reads AllowanceCharge elements that are direct children of oNode, so the same method
		/// serves the document root, a line and a line's Price. It returns a new list each time,
		/// empty for a null node.
		/// </summary>
		static List<AllowanceChargeItem> ParseUblAllowanceCharges(XmlNode oNode, XmlNamespaceManager oNsm)
		{
			List<AllowanceChargeItem> oList = new List<AllowanceChargeItem>();
			if (oNode == null)
			{
				return oList;
			}
			XmlNodeList oNodes = oNode.SelectNodes("cac:AllowanceCharge", oNsm);
			foreach (XmlNode oAc in oNodes)
			{
				AllowanceChargeItem oItem = new AllowanceChargeItem();
				// Only the text "true", in any letter case, marks a charge. A missing indicator,
				// "false" or any other text counts as an allowance. Example: "TRUE" gives a
				// charge, "1" gives an allowance.
				oItem.IsCharge = Text(oAc, "cbc:ChargeIndicator", oNsm).Trim().ToLowerInvariant() == "true";
				oItem.ReasonCode = Text(oAc, "cbc:AllowanceChargeReasonCode", oNsm);
				oItem.Reason = Text(oAc, "cbc:AllowanceChargeReason", oNsm);
				oItem.Percent = Text(oAc, "cbc:MultiplierFactorNumeric", oNsm);
				oItem.BaseAmount = Text(oAc, "cbc:BaseAmount", oNsm);
				oItem.Amount = Text(oAc, "cbc:Amount", oNsm);
				oList.Add(oItem);
			}
			return oList;
		}

		// -----------------------------------------------------------------
		// CII (CrossIndustryInvoice)
		// -----------------------------------------------------------------
		static XmlNamespaceManager MakeCiiNsm(XmlDocument oDoc)
		{
			// As in the UBL manager, only the rsm, ram and udt prefixes are registered, and the
			// CII XPaths below depend on exactly these names.
			XmlNamespaceManager oNsm = new XmlNamespaceManager(oDoc.NameTable);
			oNsm.AddNamespace("rsm", NS_RSM);
			oNsm.AddNamespace("ram", NS_RAM);
			oNsm.AddNamespace("udt", NS_UDT);
			return oNsm;
		}

		/// <summary>
		/// Reads the document context and exchanged document, then the three header sections of the
		/// trade transaction: agreement, delivery and settlement. Any of these sections may be
		/// missing, and the fields of a missing section are not assigned. Lines are read
		/// afterwards, straight from the transaction, independent of the header sections.
		/// </summary>
		static Invoice ParseCii(XmlDocument oDoc)
		{
			XmlNamespaceManager oNsm = MakeCiiNsm(oDoc);
			XmlNode oRoot = oDoc.DocumentElement;
			Invoice oInv = new Invoice();
			oInv.SourceFormat = InvoiceSourceFormat.CII;

			oInv.ProcessId = Text(oRoot, "rsm:ExchangedDocumentContext/ram:BusinessProcessSpecifiedDocumentContextParameter/ram:ID", oNsm);
			oInv.SpecificationId = Text(oRoot, "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID", oNsm);
			oInv.InvoiceNumber = Text(oRoot, "rsm:ExchangedDocument/ram:ID", oNsm);
			oInv.TypeCode = Text(oRoot, "rsm:ExchangedDocument/ram:TypeCode", oNsm);
			oInv.TypeCodeText = CodeLists.InvoiceTypeText(oInv.TypeCode);
			// The format attribute is read along with the date text and both are passed to
			// FormatCiiDate. cDateFmt is reassigned before each later date, so each date uses its
			// own element's format.
			string cDateFmt = Attr(oRoot, "rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString", "format", oNsm);
			oInv.IssueDate = CodeLists.FormatCiiDate(Text(oRoot, "rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString", oNsm), cDateFmt);
			// All IncludedNote contents are trimmed and joined with Environment.NewLine, and with
			// no notes Note becomes "". Example: notes "A" and "B" become "A", a line break, then
			// "B".
			List<string> oNotes = new List<string>();
			XmlNodeList oNoteNodes = oRoot.SelectNodes("rsm:ExchangedDocument/ram:IncludedNote/ram:Content", oNsm);
			foreach (XmlNode oNote in oNoteNodes)
			{
				oNotes.Add(oNote.InnerText.Trim());
			}
			oInv.Note = string.Join(Environment.NewLine, oNotes.ToArray());

			XmlNode oAgreement = oRoot.SelectSingleNode("rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement", oNsm);
			XmlNode oDeliveryNode = oRoot.SelectSingleNode("rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery", oNsm);
			XmlNode oSettlement = oRoot.SelectSingleNode("rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement", oNsm);

			if (oAgreement != null)
			{
				// Seller, Buyer and CustomerId are assigned only inside this block. The CustomerId
				// line relies on ParseCiiParty never returning null.
				oInv.BuyerReference = Text(oAgreement, "ram:BuyerReference", oNsm);
				oInv.Seller = ParseCiiParty(oAgreement.SelectSingleNode("ram:SellerTradeParty", oNsm), oNsm);
				oInv.Buyer = ParseCiiParty(oAgreement.SelectSingleNode("ram:BuyerTradeParty", oNsm), oNsm);
				// CustomerId is the buyer party's own ID, which differs from the legal
				// organization ID that ParseCiiParty stores.
				oInv.Buyer.CustomerId = Text(oAgreement, "ram:BuyerTradeParty/ram:ID", oNsm);
			}
			if (oDeliveryNode != null)
			{
				XmlNode oShipTo = oDeliveryNode.SelectSingleNode("ram:ShipToTradeParty", oNsm);
				// The ship-to party goes through the same reader as seller and buyer. Without a
				// ShipToTradeParty the delivery date below is still read.
				if (oShipTo != null)
				{
					oInv.ShipTo = ParseCiiParty(oShipTo, oNsm);
					oInv.HasShipTo = !oInv.ShipTo.IsEmpty;
				}
				cDateFmt = Attr(oDeliveryNode, "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime/udt:DateTimeString", "format", oNsm);
				oInv.DeliveryDate = CodeLists.FormatCiiDate(Text(oDeliveryNode, "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime/udt:DateTimeString", oNsm), cDateFmt);
			}
			if (oSettlement != null)
			{
				// Currency, payment, totals, tax breakdown and document-level allowance/charges
				// all come from the settlement section. Payment details use the first
				// SpecifiedTradeSettlementPaymentMeans.
				oInv.Currency = Text(oSettlement, "ram:InvoiceCurrencyCode", oNsm);
				oInv.CurrencyText = CodeLists.CurrencyText(oInv.Currency);
				oInv.PaymentMeansCode = Text(oSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:TypeCode", oNsm);
				oInv.PaymentMeansText = CodeLists.PaymentMeansText(oInv.PaymentMeansCode);
				oInv.Iban = Text(oSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:IBANID", oNsm);
				oInv.AccountName = Text(oSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeePartyCreditorFinancialAccount/ram:AccountName", oNsm);
				oInv.Bic = Text(oSettlement, "ram:SpecifiedTradeSettlementPaymentMeans/ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID", oNsm);
				oInv.PaymentTermsNote = Text(oSettlement, "ram:SpecifiedTradePaymentTerms/ram:Description", oNsm);
				oInv.PaymentId = Text(oSettlement, "ram:PaymentReference", oNsm);
				cDateFmt = Attr(oSettlement, "ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString", "format", oNsm);
				oInv.DueDate = CodeLists.FormatCiiDate(Text(oSettlement, "ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString", oNsm), cDateFmt);

				// Summen
				oInv.LineTotalAmount = Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:LineTotalAmount", oNsm);
				// As in the UBL path, the optional totals default to "0" and the others stay ""
				// when absent. TaxBasisTotalAmount maps to TaxExclusiveAmount and GrandTotalAmount
				// to TaxInclusiveAmount.
				oInv.AllowanceTotalAmount = FirstNonEmpty(Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:AllowanceTotalAmount", oNsm), "0");
				oInv.ChargeTotalAmount = FirstNonEmpty(Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:ChargeTotalAmount", oNsm), "0");
				oInv.TaxExclusiveAmount = Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxBasisTotalAmount", oNsm);
				oInv.TaxAmount = Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxTotalAmount", oNsm);
				oInv.TaxInclusiveAmount = Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:GrandTotalAmount", oNsm);
				oInv.PrepaidAmount = FirstNonEmpty(Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TotalPrepaidAmount", oNsm), "0");
				oInv.RoundingAmount = FirstNonEmpty(Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:RoundingAmount", oNsm), "0");
				oInv.PayableAmount = Text(oSettlement, "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:DuePayableAmount", oNsm);

				// USt-Aufschluesselung (dokumentweit)
				XmlNodeList oSubs = oSettlement.SelectNodes("ram:ApplicableTradeTax", oNsm);
				// There is one row per ApplicableTradeTax directly under the settlement section.
				// Taxes nested inside line items are not matched by this child path.
				foreach (XmlNode oSub in oSubs)
				{
					TaxBreakdownRow oRow = new TaxBreakdownRow();
					oRow.BasisAmount = Text(oSub, "ram:BasisAmount", oNsm);
					oRow.TaxAmount = Text(oSub, "ram:CalculatedAmount", oNsm);
					oRow.CategoryCode = Text(oSub, "ram:CategoryCode", oNsm);
					oRow.RatePercent = Text(oSub, "ram:RateApplicablePercent", oNsm);
					oRow.ExemptionReason = Text(oSub, "ram:ExemptionReason", oNsm);
					oInv.TaxBreakdown.Add(oRow);
				}

				// Dokumentweite Zu-/Abschlaege
				oInv.AllowanceCharges = ParseCiiAllowanceCharges(oSettlement, oNsm);
			}

			// Positionen
			XmlNodeList oLines = oRoot.SelectNodes("rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem", oNsm);
			// Each IncludedSupplyChainTradeLineItem becomes one InvoiceLineItem, in document
			// order.
			foreach (XmlNode oLine in oLines)
			{
				InvoiceLineItem oItem = new InvoiceLineItem();
				oItem.LineId = Text(oLine, "ram:AssociatedDocumentLineDocument/ram:LineID", oNsm);
				oItem.LineNote = Text(oLine, "ram:AssociatedDocumentLineDocument/ram:IncludedNote/ram:Content", oNsm);
				// The seller-assigned ID is preferred, and the global ID is used only when it is
				// missing or empty.
				oItem.ItemNumber = FirstNonEmpty(Text(oLine, "ram:SpecifiedTradeProduct/ram:SellerAssignedID", oNsm),
					Text(oLine, "ram:SpecifiedTradeProduct/ram:GlobalID", oNsm));
				oItem.ItemName = Text(oLine, "ram:SpecifiedTradeProduct/ram:Name", oNsm);
				oItem.ItemDescription = Text(oLine, "ram:SpecifiedTradeProduct/ram:Description", oNsm);
				oItem.OriginCountryCode = Text(oLine, "ram:SpecifiedTradeProduct/ram:OriginTradeCountry/ram:ID", oNsm);
				oItem.CommodityCode = Text(oLine, "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode", oNsm);
				oItem.CommodityListId = Attr(oLine, "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode", "listID", oNsm);
				// The unit price is taken from the net price. Of the gross price, only its
				// allowance/charges are kept, further below.
				oItem.UnitPriceAmount = Text(oLine, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount", oNsm);
				// When BasisQuantity is absent, the quantity defaults to "1" and its unit to
				// "C62".
				oItem.BaseQuantity = FirstNonEmpty(Text(oLine, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity", oNsm), "1");
				oItem.BaseUnitCode = FirstNonEmpty(Attr(oLine, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity", "unitCode", oNsm), "C62");
				oItem.BilledQuantity = Text(oLine, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity", oNsm);
				oItem.BilledUnitCode = Attr(oLine, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity", "unitCode", oNsm);
				// Tax category and rate come from the first ApplicableTradeTax of the line's
				// settlement.
				oItem.TaxCategoryCode = Text(oLine, "ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:CategoryCode", oNsm);
				oItem.TaxPercent = Text(oLine, "ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:RateApplicablePercent", oNsm);
				oItem.LineTotalAmount = Text(oLine, "ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount", oNsm);
				// Allowance/charges from the line settlement come first, then those applied to the
				// gross price. The node-list reader is called directly for the gross price because
				// those elements are named AppliedTradeAllowanceCharge, not
				// SpecifiedTradeAllowanceCharge.
				oItem.AllowanceCharges = ParseCiiAllowanceCharges(oLine.SelectSingleNode("ram:SpecifiedLineTradeSettlement", oNsm), oNsm);
				oItem.AllowanceCharges.AddRange(ParseCiiAllowanceChargeNodes(
					oLine.SelectNodes("ram:SpecifiedLineTradeAgreement/ram:GrossPriceProductTradePrice/ram:AppliedTradeAllowanceCharge", oNsm), oNsm));
				oInv.Lines.Add(oItem);
			}
			return oInv;
		}

		/// <summary>
		/// A null party yields an empty PartyInfo. The single ram:Name fills both CompanyName and
		/// TradeName.
		/// </summary>
		static PartyInfo ParseCiiParty(XmlNode oParty, XmlNamespaceManager oNsm)
		{
			PartyInfo oInfo = new PartyInfo();
			if (oParty == null)
			{
				return oInfo;
			}
			oInfo.CompanyName = Text(oParty, "ram:Name", oNsm);
			oInfo.TradeName = oInfo.CompanyName;
			// LineTwo is used only when LineOne is absent or empty, and the two lines are never
			// combined.
			oInfo.StreetLine = FirstNonEmpty(Text(oParty, "ram:PostalTradeAddress/ram:LineOne", oNsm),
				Text(oParty, "ram:PostalTradeAddress/ram:LineTwo", oNsm));
			oInfo.PostalCode = Text(oParty, "ram:PostalTradeAddress/ram:PostcodeCode", oNsm).Trim();
			oInfo.City = Text(oParty, "ram:PostalTradeAddress/ram:CityName", oNsm);
			oInfo.CountryCode = Text(oParty, "ram:PostalTradeAddress/ram:CountryID", oNsm);
			// A tax registration whose ID has schemeID 'VA' is preferred, otherwise the first
			// registration of any scheme is used. Example: registrations 'FC' then 'VA' give the
			// 'VA' ID; a single 'FC' registration gives its own ID.
			oInfo.VatId = FirstNonEmpty(Text(oParty, "ram:SpecifiedTaxRegistration[ram:ID/@schemeID='VA']/ram:ID", oNsm),
				Text(oParty, "ram:SpecifiedTaxRegistration/ram:ID", oNsm));
			oInfo.RegistrationId = Text(oParty, "ram:SpecifiedLegalOrganization/ram:ID", oNsm);
			oInfo.EndpointId = Text(oParty, "ram:URIUniversalCommunication/ram:URIID", oNsm);
			oInfo.EndpointScheme = Attr(oParty, "ram:URIUniversalCommunication/ram:URIID", "schemeID", oNsm);
			// PersonName is preferred, and DepartmentName is used when it is missing or empty.
			oInfo.ContactName = FirstNonEmpty(Text(oParty, "ram:DefinedTradeContact/ram:PersonName", oNsm),
				Text(oParty, "ram:DefinedTradeContact/ram:DepartmentName", oNsm));
			oInfo.ContactPhone = Text(oParty, "ram:DefinedTradeContact/ram:TelephoneUniversalCommunication/ram:CompleteNumber", oNsm);
			// Falls back to EndpointId, which is why EndpointId is filled earlier. Moving that
			// assignment below this line would make the fallback read whatever EndpointId held
			// before.
			oInfo.ContactEmail = FirstNonEmpty(Text(oParty, "ram:DefinedTradeContact/ram:EmailURIUniversalCommunication/ram:URIID", oNsm), oInfo.EndpointId);
			return oInfo;
		}

		/// <summary>
		/// Takes an already selected node list, so one reader serves both
		/// SpecifiedTradeAllowanceCharge and AppliedTradeAllowanceCharge elements. It returns a new
		/// list, empty for a null or empty list.
		/// </summary>
		static List<AllowanceChargeItem> ParseCiiAllowanceChargeNodes(XmlNodeList oNodes, XmlNamespaceManager oNsm)
		{
			List<AllowanceChargeItem> oList = new List<AllowanceChargeItem>();
			if (oNodes == null)
			{
				return oList;
			}
			foreach (XmlNode oAc in oNodes)
			{
				AllowanceChargeItem oItem = new AllowanceChargeItem();
				// Same rule as the UBL reader, here applied to udt:Indicator: only "true", in any
				// letter case, marks a charge.
				oItem.IsCharge = Text(oAc, "ram:ChargeIndicator/udt:Indicator", oNsm).Trim().ToLowerInvariant() == "true";
				oItem.ReasonCode = Text(oAc, "ram:ReasonCode", oNsm);
				oItem.Reason = Text(oAc, "ram:Reason", oNsm);
				oItem.Percent = Text(oAc, "ram:CalculationPercent", oNsm);
				oItem.BaseAmount = Text(oAc, "ram:BasisAmount", oNsm);
				oItem.Amount = Text(oAc, "ram:ActualAmount", oNsm);
				oList.Add(oItem);
			}
			return oList;
		}

		/// <summary>
		/// Wraps the node-list reader for a parent node and returns an empty list for a null
		/// parent, such as a line without SpecifiedLineTradeSettlement.
		/// </summary>
		static List<AllowanceChargeItem> ParseCiiAllowanceCharges(XmlNode oNode, XmlNamespaceManager oNsm)
		{
			if (oNode == null)
			{
				return new List<AllowanceChargeItem>();
			}
			return ParseCiiAllowanceChargeNodes(
				oNode.SelectNodes("ram:SpecifiedTradeAllowanceCharge", oNsm), oNsm);
		}
	}
}
