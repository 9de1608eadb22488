/*
 * Turns raw invoice codes, dates and numbers into display text. The static constructor fills six
 * code tables once, before any member is first used, and after that they are only read. Each *Text
 * method passes its table to Lookup, which gives "code (description)" for a known code and
 * otherwise returns the input. The Format helpers read dates and numbers with culture-independent
 * rules and print them in German style. When parsing fails they fall back to the input, so odd
 * values are still shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace XReViewer {

    /// <summary>
    /// Central collection of code lists used in the invoice view.
    /// </summary>
    public static class CodeLists {

        /// <summary>
        /// Each table uses the default string comparer, so lookups are case-sensitive: "S" finds
        /// the standard tax rate, while "s" comes back unchanged.
        /// </summary>
        private static Dictionary<string, string> oInvoiceTypes;
        private static Dictionary<string, string> oPaymentMeans;
        private static Dictionary<string, string> oTaxCategories;
        private static Dictionary<string, string> oCountries;
        private static Dictionary<string, string> oUnitCodes;
        private static Dictionary<string, string> oCurrencies;

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so listing a code twice makes the type
        /// initializer fail and every later call into CodeLists throws.
        /// </summary>
        static CodeLists() {
            oInvoiceTypes = new Dictionary<string, string>();
            oInvoiceTypes.Add( "380", "Commercial invoice" );
            oInvoiceTypes.Add( "381", "Credit note" );
            oInvoiceTypes.Add( "384", "Corrected invoice" );
            oInvoiceTypes.Add( "386", "Prepayment invoice" );
            oInvoiceTypes.Add( "389", "Self-billed invoice" );
            oInvoiceTypes.Add( "261", "Self billed credit note" );
            oInvoiceTypes.Add( "875", "Partial construction invoice" );
            oInvoiceTypes.Add( "876", "Partial final construction invoice" );
            oInvoiceTypes.Add( "877", "Final construction invoice" );

            oPaymentMeans = new Dictionary<string, string>();
            oPaymentMeans.Add( "1", "Instrument not defined" );
            oPaymentMeans.Add( "10", "Cash" );
            oPaymentMeans.Add( "20", "Cheque" );
            oPaymentMeans.Add( "30", "Credit transfer" );
            oPaymentMeans.Add( "42", "Payment to bank account" );
            oPaymentMeans.Add( "48", "Bank card" );
            oPaymentMeans.Add( "49", "Direct debit" );
            oPaymentMeans.Add( "57", "Standing agreement" );
            oPaymentMeans.Add( "58", "SEPA credit transfer" );
            oPaymentMeans.Add( "59", "SEPA direct debit" );
            oPaymentMeans.Add( "97", "Report" );

            oTaxCategories = new Dictionary<string, string>();
            oTaxCategories.Add( "S", "Standard rate" );
            oTaxCategories.Add( "Z", "Zero rated goods" );
            oTaxCategories.Add( "E", "Exempt from tax" );
            oTaxCategories.Add( "AE", "VAT Reverse Charge" );
            oTaxCategories.Add( "K", "Intra-community supply" );
            oTaxCategories.Add( "G", "Export outside the EU" );
            oTaxCategories.Add( "O", "Services outside scope of tax" );
            oTaxCategories.Add( "L", "Canary Islands" );
            oTaxCategories.Add( "M", "Ceuta and Melilla" );

            oCountries = new Dictionary<string, string>();
            oCountries.Add( "DE", "Deutschland" );
            oCountries.Add( "AT", Ux.OE_UP + "sterreich" );
            oCountries.Add( "CH", "Schweiz" );
            oCountries.Add( "FR", "Frankreich" );
            oCountries.Add( "NL", "Niederlande" );
            oCountries.Add( "BE", "Belgien" );
            oCountries.Add( "LU", "Luxemburg" );
            oCountries.Add( "IT", "Italien" );
            oCountries.Add( "ES", "Spanien" );
            oCountries.Add( "PL", "Polen" );
            oCountries.Add( "CZ", "Tschechien" );
            oCountries.Add( "DK", "D" + Ux.AE_LO + "nemark" );
            oCountries.Add( "GB", "England" );
            oCountries.Add( "US", "USA" );
            oCountries.Add( "CN", "China" );
            oCountries.Add( "TW", "Taiwan" );
            oCountries.Add( "JP", "Japan" );
            oCountries.Add( "KR", "S" + Ux.UE_LO + "dkorea" );
            oCountries.Add( "IN", "Indien" );
            oCountries.Add( "VN", "Vietnam" );
            oCountries.Add( "TR", "T" + Ux.UE_LO + "rkei" );
            oCountries.Add( "HU", "Ungarn" );
            oCountries.Add( "SE", "Schweden" );
            oCountries.Add( "PT", "Portugal" );

            oUnitCodes = new Dictionary<string, string>();
            oUnitCodes.Add( "C62", "one" );
            oUnitCodes.Add( "XPP", "Piece" );
            oUnitCodes.Add( "PCE", "piece" );
            oUnitCodes.Add( "HUR", "hour" );
            oUnitCodes.Add( "DAY", "day" );
            oUnitCodes.Add( "MON", "month" );
            oUnitCodes.Add( "KGM", "kilogram" );
            oUnitCodes.Add( "MTR", "metre" );
            oUnitCodes.Add( "LTR", "litre" );
            oUnitCodes.Add( "MTK", "square metre" );
            oUnitCodes.Add( "MTQ", "cubic metre" );
            oUnitCodes.Add( "TNE", "tonne" );
            oUnitCodes.Add( "SET", "set" );
            oUnitCodes.Add( "NAR", "number of articles" );

            oCurrencies = new Dictionary<string, string>();
            oCurrencies.Add( "EUR", "Euro" );
            oCurrencies.Add( "USD", "US-Dollar" );
            oCurrencies.Add( "GBP", "Britisches Pfund" );
            oCurrencies.Add( "CHF", "Schweizer Franken" );
        }

        /// <summary>
        /// A null or empty code gives empty text. Otherwise the trimmed code is looked up. On a hit
        /// the result uses the trimmed code, so " 380 " gives "380 (Commercial invoice)". On a miss
        /// the original untrimmed text is returned, and whitespace-only input comes back as it is.
        /// </summary>
        private static string Lookup( Dictionary<string, string> oDict, string cCode ) {
            if ( string.IsNullOrEmpty( cCode ) ) { return ""; }
            string cDesc;
            if ( oDict.TryGetValue( cCode.Trim(), out cDesc ) ) {
                return string.Format( "{0} ({1})", cCode.Trim(), cDesc );
            }
            return cCode;
        }

        /// <summary>
        /// The six public wrappers differ only in the table they pass, so all of them share
        /// Lookup's handling of empty input, trimming and unknown codes.
        /// </summary>
        public static string InvoiceTypeText( string cCode ) {
            return Lookup( oInvoiceTypes, cCode );
        }

        public static string PaymentMeansText( string cCode ) {
            return Lookup( oPaymentMeans, cCode );
        }

        public static string TaxCategoryText( string cCode ) {
            return Lookup( oTaxCategories, cCode );
        }

        public static string CountryText( string cCode ) {
            return Lookup( oCountries, cCode );
        }

        public static string UnitText( string cCode ) {
            return Lookup( oUnitCodes, cCode );
        }

        public static string CurrencyText( string cCode ) {
            return Lookup( oCurrencies, cCode );
        }

        /// <summary>
        /// Format an ISO date "2026-03-16" to German display "16.03.2026".
        /// </summary>
        public static string FormatIsoDate( string cIso ) {
            if ( string.IsNullOrEmpty( cIso ) ) { return ""; }
            DateTime dt;
            // The exact yyyy-MM-dd pattern is tried first. The dots in the output pattern are
            // literal characters, so the result reads dd.MM.yyyy.
            if ( DateTime.TryParseExact( cIso.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out dt ) ) {
                return dt.ToString( "dd.MM.yyyy" );
            }
            // Other text the invariant culture can read, such as a value with a time part, is
            // shown as the date alone and the time is dropped. Unreadable input is returned
            // untrimmed.
            if ( DateTime.TryParse( cIso.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt ) ) {
                return dt.ToString( "dd.MM.yyyy" );
            }
            return cIso;
        }

        /// <summary>
        /// Format CII date value: depends on format attribute (102 = yyyyMMdd).
        /// </summary>
        public static string FormatCiiDate( string cValue, string cFormat ) {
            if ( string.IsNullOrEmpty( cValue ) ) { return ""; }
            cValue = cValue.Trim();

            // The digit path runs only when the format is 102 or missing and the value has exactly
            // eight characters, read as yyyyMMdd. Other formats and lengths fall through to
            // FormatIsoDate, so yyyy-MM-dd text with no format still gets formatted.
            if ( ( string.IsNullOrEmpty( cFormat ) || cFormat == "102" ) && cValue.Length == 8 ) {
                // int.Parse throws on non-digits, and the DateTime constructor throws on a month
                // above 12 or a day past the end of the month. Both cases land in the catch, which
                // returns the trimmed raw value.
                try {
                    int nYear = int.Parse( cValue.Substring( 0, 4 ) );
                    int nMon = int.Parse( cValue.Substring( 4, 2 ) );
                    int nDay = int.Parse( cValue.Substring( 6, 2 ) );
                    DateTime dt = new DateTime( nYear, nMon, nDay );
                    return dt.ToString( "dd.MM.yyyy" );
                }
                catch { return cValue; }
            }
            return FormatIsoDate( cValue );
        }

        /// <summary>
        /// Format money amount with two decimals and currency.
        /// </summary>
        public static string FormatMoney( string cAmount, string cCurrency ) {
            if ( string.IsNullOrEmpty( cAmount ) ) { return ""; }
            decimal dVal;
            string cCur;
            // A missing currency is shown as EUR. A given one is trimmed and upper-cased but not
            // checked against the currency table.
            if ( string.IsNullOrEmpty( cCurrency ) ) {
                cCur = "EUR";
            } else {
                cCur = cCurrency.Trim().ToUpperInvariant();
            }
            // The amount is read with invariant rules, with a dot as the decimal mark and commas
            // as group separators. It is then printed with German grouping and two decimals:
            // "1,234.5" with "usd" gives "1.234,50 USD". An unreadable amount is returned
            // untrimmed and without a currency.
            if ( decimal.TryParse( cAmount.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out dVal ) ) {
                return dVal.ToString( "N2", new CultureInfo( "de-DE" ) ) + " " + cCur;
            }
            return cAmount;
        }

        /// <summary>
        /// Format quantity: integer stays integer, otherwise up to 4 decimals.
        /// </summary>
        public static string FormatQuantity( string cValue ) {
            if ( string.IsNullOrEmpty( cValue ) ) { return ""; }
            decimal dVal;
            // A value equal to its truncation has no fractional part, which includes "3.00". Such
            // values print grouped with no decimals, so "1500" gives "1.500". Any other value
            // prints with exactly four decimals, rounded if it has more, so "2.5" gives "2,5000".
            if ( decimal.TryParse( cValue.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out dVal ) ) {
                if ( dVal == decimal.Truncate( dVal ) ) {
                    return dVal.ToString( "N0", new CultureInfo( "de-DE" ) );
                }
                return dVal.ToString( "N4", new CultureInfo( "de-DE" ) );
            }
            return cValue;
        }

        /// <summary>
        /// Format percent with optional decimals.
        /// </summary>
        public static string FormatPercent( string cValue ) {
            if ( string.IsNullOrEmpty( cValue ) ) { return ""; }
            decimal dVal;
            // Percentages use invariant formatting, unlike the German output for money and
            // quantities: "19.00" gives "19%" and "7.5" gives "7.5%". A fraction keeps at most two
            // decimals. Whole values go through N0, which adds comma grouping from a thousand
            // upward.
            if ( decimal.TryParse( cValue.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out dVal ) ) {
                if ( dVal == decimal.Truncate( dVal ) ) {
                    return dVal.ToString( "N0", CultureInfo.InvariantCulture ) + "%";
                }
                return dVal.ToString( "0.##", CultureInfo.InvariantCulture ) + "%";
            }
            // Unreadable text still gets the percent sign, so "n/a" shows as "n/a%".
            return cValue + "%";
        }

        /// <summary>
        /// Commodity code with list ID suffix if known.
        /// </summary>
        public static string FormatCommodityCode( string cCode, string cListId ) {
            // A code with no list ID is returned alone. The list ID is trimmed and compared
            // without regard to case, but only to recognise HS, which gets a fixed label: ("8471",
            // " hs") gives "8471 (HS - Zolltarifnummer)". Any other list ID is appended exactly as
            // given.
            if ( string.IsNullOrEmpty( cCode ) ) { return ""; }
            if ( string.IsNullOrEmpty( cListId ) ) { return cCode; }
            string cList = cListId;
            if ( cListId.Trim().ToUpperInvariant() == "HS" ) {
                cList = "HS - Zolltarifnummer";
            }
            return cCode + " (" + cList + ")";
        }
    }
}
