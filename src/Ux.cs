using System;

namespace XReViewer
{
    // Sonderzeichen (Umlaute, Eszett, Euro, Aufzaehlungspunkt).
    // Alle Werte werden zur Laufzeit aus Codepunkten gebildet, damit die Datei
    // in jeder Kodierung (auch ANSI) kompilierbar bleibt.
    public static class Ux
    {
        /// <summary>
        /// The setters are public, so any caller can replace a character for all later users.
        /// </summary>
        public static string AE_UP { get; set; }
        public static string AE_LO { get; set; }
        public static string OE_UP { get; set; }
        public static string OE_LO { get; set; }
        public static string UE_UP { get; set; }
        public static string UE_LO { get; set; }
        public static string SZ { get; set; }
        public static string EURO { get; set; }
        public static string BULLET { get; set; }

        static Ux()
        {
            // Codepoints are Latin-1 values, which equal their UTF-16 code units, so one char each
            // is enough.
            AE_UP = Convert.ToChar(196).ToString();
            AE_LO = Convert.ToChar(228).ToString();
            OE_UP = Convert.ToChar(214).ToString();
            OE_LO = Convert.ToChar(246).ToString();
            UE_UP = Convert.ToChar(220).ToString();
            UE_LO = Convert.ToChar(252).ToString();
            SZ = Convert.ToChar(223).ToString();
            // The euro sign and bullet lie outside Latin-1 and would be lost in an ANSI-encoded
            // source file.
            EURO = Convert.ToChar(8364).ToString();
            BULLET = Convert.ToChar(8226).ToString();
        }
    }
}
