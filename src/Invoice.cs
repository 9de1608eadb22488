/*
 * Holds one parsed invoice: header fields, seller, buyer and ship-to parties, payment details,
 * totals, a tax breakdown, document-level allowances and charges, and line items. Each line item
 * has its own allowances, charges and name/value properties. Amounts, dates, percentages and codes
 * stay raw strings, the kind of input the CodeLists formatters take. The constructors of the
 * party, allowance, line, tax and invoice types set every string to empty text and every list to a
 * new empty list. The exceptions are in Invoice: the allowance and charge totals start at "0" and
 * the source format starts as Unknown, so a new object has no null members.
 */
using System.Collections.Generic;

namespace XReViewer {

    /// <summary>
    /// One name/value pair, used as an entry in a line's Properties list. The constructor stores
    /// both values as given, null included.
    /// </summary>
    public class NameValue {
        public string Name { get; set; }
        public string Value { get; set; }
        public NameValue( string cName, string cValue ) {
            Name = cName;
            Value = cValue;
        }
    }

    public class PartyInfo {
        public string CustomerId { get; set; }
        public string CompanyName { get; set; }
        public string TradeName { get; set; }
        public string StreetLine { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string CountryCode { get; set; }
        public string VatId { get; set; }
        public string RegistrationId { get; set; }
        public string LegalInfo { get; set; }
        public string EndpointId { get; set; }
        public string EndpointScheme { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }

        public PartyInfo() {
            CustomerId = ""; CompanyName = ""; TradeName = "";
            StreetLine = ""; PostalCode = ""; City = "";
            CountryCode = ""; VatId = ""; RegistrationId = "";
            LegalInfo = ""; EndpointId = ""; EndpointScheme = "";
            ContactName = ""; ContactPhone = ""; ContactEmail = "";
        }

        /// <summary>
        /// A party counts as empty when its company name, trade name, street and city are all null
        /// or empty. A party that carries only a VAT ID, a country or contact details still reports
        /// empty, and whitespace-only text counts as content.
        /// </summary>
        public bool IsEmpty {
            get {
                return string.IsNullOrEmpty( CompanyName )
                    && string.IsNullOrEmpty( TradeName )
                    && string.IsNullOrEmpty( StreetLine )
                    && string.IsNullOrEmpty( City );
            }
        }
    }

    public class AllowanceChargeItem {
        public bool IsCharge { get; set; }       // false = Nachlass, true = Zuschlag
        public string Reason { get; set; }
        public string ReasonCode { get; set; }
        public string Percent { get; set; }
        public string BaseAmount { get; set; }
        public string Amount { get; set; }

        public AllowanceChargeItem() {
            IsCharge = false;
            Reason = "";
            ReasonCode = "";
            Percent = "";
            BaseAmount = "";
            Amount = "";
        }

        /// <summary>
        /// The label depends only on IsCharge, so a new item, whose flag starts false, reads
        /// "Nachlass".
        /// </summary>
        public string KindText {
            get { return IsCharge ? "Zuschlag" : "Nachlass"; }
        }
    }

    public class InvoiceLineItem {
        public string LineId { get; set; }
        public string ItemNumber { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public string LineNote { get; set; }
        public string TaxCategoryCode { get; set; }
        public string TaxPercent { get; set; }
        public string OriginCountryCode { get; set; }
        /// <summary>
        /// Code and list ID are stored separately. Together they match the two arguments of
        /// CodeLists.FormatCommodityCode.
        /// </summary>
        public string CommodityCode { get; set; }
        public string CommodityListId { get; set; }
        /// <summary>
        /// Starts as an empty list, so extra item attributes can be appended without a null check.
        /// </summary>
        public List<NameValue> Properties { get; set; }
        public string UnitPriceAmount { get; set; }
        public string BaseQuantity { get; set; }
        public string BaseUnitCode { get; set; }
        public string BilledQuantity { get; set; }
        public string BilledUnitCode { get; set; }
        public string LineTotalAmount { get; set; }
        public List<AllowanceChargeItem> AllowanceCharges { get; set; }

        public InvoiceLineItem() {
            LineId = ""; ItemNumber = ""; ItemName = ""; ItemDescription = "";
            LineNote = ""; TaxCategoryCode = ""; TaxPercent = "";
            OriginCountryCode = ""; CommodityCode = ""; CommodityListId = "";
            Properties = new List<NameValue>();
            UnitPriceAmount = ""; BaseQuantity = ""; BaseUnitCode = "";
            BilledQuantity = ""; BilledUnitCode = ""; LineTotalAmount = "";
            AllowanceCharges = new List<AllowanceChargeItem>();
        }
    }

    public class TaxBreakdownRow {
        public string RatePercent { get; set; }
        public string CategoryCode { get; set; }
        public string BasisAmount { get; set; }
        public string TaxAmount { get; set; }
        public string ExemptionReason { get; set; }

        public TaxBreakdownRow() {
            RatePercent = ""; CategoryCode = ""; BasisAmount = "";
            TaxAmount = ""; ExemptionReason = "";
        }
    }

    public class Invoice {
        // Header
        public InvoiceSourceFormat SourceFormat { get; set; }
        public string SourceFileName { get; set; }
        public string InvoiceNumber { get; set; }
        public string IssueDate { get; set; }
        public string DueDate { get; set; }
        public string DeliveryDate { get; set; }
        public string TypeCode { get; set; }
        /// <summary>
        /// TypeCodeText, CurrencyText and PaymentMeansText are stored values, not derived from
        /// their codes, so whoever sets a code must set its text too.
        /// </summary>
        public string TypeCodeText { get; set; }
        public string Currency { get; set; }
        public string CurrencyText { get; set; }
        public string ProcessId { get; set; }
        public string SpecificationId { get; set; }
        public string BuyerReference { get; set; }
        public string OrderReference { get; set; }
        public string OrderId { get; set; }
        public string Note { get; set; }

        // Parties
        public PartyInfo Seller { get; set; }
        public PartyInfo Buyer { get; set; }
        public PartyInfo ShipTo { get; set; }
        /// <summary>
        /// HasShipTo is independent of ShipTo, which always exists. A filled ShipTo stays unflagged
        /// until this is set, and the flag can be true while ShipTo.IsEmpty is also true.
        /// </summary>
        public bool HasShipTo { get; set; }

        // Payment
        public string PaymentMeansCode { get; set; }
        public string PaymentMeansText { get; set; }
        public string PaymentId { get; set; }
        public string PaymentTermsNote { get; set; }
        public string AccountName { get; set; }
        public string Iban { get; set; }
        public string Bic { get; set; }

        // Totals
        public string LineTotalAmount { get; set; }
        /// <summary>
        /// These two totals start at "0" rather than empty, so CodeLists.FormatMoney with no
        /// currency shows them as "0,00 EUR". The other totals give empty text until they are set.
        /// </summary>
        public string AllowanceTotalAmount { get; set; }
        public string ChargeTotalAmount { get; set; }
        public string TaxExclusiveAmount { get; set; }
        public string TaxAmount { get; set; }
        public string TaxInclusiveAmount { get; set; }
        public string PrepaidAmount { get; set; }
        public string RoundingAmount { get; set; }
        public string PayableAmount { get; set; }

        // Tax breakdown
        public List<TaxBreakdownRow> TaxBreakdown { get; set; }

        // Document-level allowance/charge
        public List<AllowanceChargeItem> AllowanceCharges { get; set; }

        // Lines
        public List<InvoiceLineItem> Lines { get; set; }

        public Invoice() {
            SourceFormat = InvoiceSourceFormat.Unknown;
            SourceFileName = ""; InvoiceNumber = ""; IssueDate = "";
            DueDate = ""; DeliveryDate = ""; TypeCode = ""; TypeCodeText = "";
            Currency = ""; CurrencyText = ""; ProcessId = ""; SpecificationId = "";
            BuyerReference = ""; OrderReference = ""; OrderId = ""; Note = "";
            Seller = new PartyInfo(); Buyer = new PartyInfo(); ShipTo = new PartyInfo();
            HasShipTo = false;
            PaymentMeansCode = ""; PaymentMeansText = ""; PaymentId = "";
            PaymentTermsNote = ""; AccountName = ""; Iban = ""; Bic = "";
            LineTotalAmount = ""; AllowanceTotalAmount = "0"; ChargeTotalAmount = "0";
            TaxExclusiveAmount = ""; TaxAmount = ""; TaxInclusiveAmount = "";
            PrepaidAmount = ""; RoundingAmount = ""; PayableAmount = "";
            TaxBreakdown = new List<TaxBreakdownRow>();
            AllowanceCharges = new List<AllowanceChargeItem>();
            Lines = new List<InvoiceLineItem>();
        }
    }
}
