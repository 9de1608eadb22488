/*
 * Entry point: applies the Windows Forms defaults, picks the file to open from the arguments, runs
 * MainForm until it closes, then returns 0.
 */
using System;
using System.IO;

public static class Functions {

    [STAThread]
    public static int Start( string[] aArgs ) {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault( false );

        string cFile = ResolveInitialFile( aArgs );
        System.Windows.Forms.Application.Run( new XReViewer.MainForm( cFile ) );

        return 0;
    }

    /// <summary>
    /// When there are several arguments and the first is not an existing file, they are joined
    /// again with spaces, so "My" and "Invoice.xml" become "My Invoice.xml".
    /// </summary>
    public static string ResolveInitialFile( string[] aArgs ) {
        if ( aArgs.Length == 0 ) { return ""; }
        if ( aArgs.Length == 1 ) { return aArgs[0]; }
        if ( File.Exists( aArgs[0] ) ) { return aArgs[0]; }
        return string.Join( " ", aArgs );
    }
}
