using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

// Mono's Windows Forms is not safe for windows built on several threads at once: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace XReViewer.Tests
{
    /// <summary>
    /// Pfade zu den Testdateien und Zugriff auf die privaten Teile des Hauptfensters.
    /// </summary>
    public static class TestSupport
    {
        public static string DataFile(string cName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", cName);
        }

        /// <summary>
        /// Sucht von der Testausgabe aufwaerts den Ordner, der stubs/ enthaelt.
        /// </summary>
        public static string RepoDir()
        {
            DirectoryInfo oDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(oDir.FullName, "stubs")))
            {
                oDir = oDir.Parent;
            }
            return oDir.FullName;
        }

        public static string TempFile(string cName, string cContent)
        {
            string cDir = Path.Combine(Path.GetTempPath(), "xREViewer_Test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cDir);
            string cPath = Path.Combine(cDir, cName);
            File.WriteAllText(cPath, cContent);
            return cPath;
        }

        public static T Field<T>(object oTarget, string cName)
        {
            return (T)oTarget.GetType().GetField(cName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oTarget);
        }

        public static void Call(object oTarget, string cName, params object[] aArgs)
        {
            oTarget.GetType().GetMethod(cName, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(oTarget, aArgs);
        }

        /// <summary>
        /// Alle Texte der Zeilen (Titel, Beschriftungen, Werte, Tabellenzellen) in einer Liste.
        /// </summary>
        public static List<string> Texts(List<Row> oRows)
        {
            List<string> oTexts = new List<string>();
            foreach (Row oRow in oRows)
            {
                oTexts.Add(oRow.Caption);
                oTexts.Add(oRow.Label);
                oTexts.Add(oRow.Value);
                if (oRow.Cells != null)
                {
                    oTexts.AddRange(oRow.Cells);
                }
            }
            return oTexts;
        }
    }
}
