/*
 * Declares enumerations for the invoice format, the severity of validation messages, and the kinds
 * of rows.
 */
namespace XReViewer
{
    public enum InvoiceSourceFormat
    {
        /// <summary>
        /// Zero is the enum default, so an unassigned format reads as Unknown.
        /// </summary>
        Unknown = 0,
        UBL = 1,
        CII = 2
    }

    public enum ValidationSeverity
    {
        /// <summary>
        /// Numbering starts at 1, so a default (0) severity matches no named member.
        /// </summary>
        Warning = 1,
        Error = 2
    }

    public enum RowKind
    {
        MainTitle = 0,
        SectionTitle = 1,
        SubTitle = 2,
        FieldRow = 3,
        NoteText = 4,
        Divider = 5,
        Spacer = 6,
        TableHeader = 7,
        TableRow = 8,
        ValidationStatus = 9
    }
}
