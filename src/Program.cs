/*
 * Entry point: hands the arguments to Functions.Start and returns its exit code.
 */
using System;

public static class Program {

    [STAThread]
    public static int Main( string[] aArgs ) {
        return Functions.Start( aArgs );
    }
}
