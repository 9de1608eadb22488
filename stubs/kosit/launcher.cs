// Stand-in launcher: the java.exe inside the JRE zip that stubs/kosit/downloads.py serves.
// Mono's unzip drops the run bit, so the script stubs/kosit/java.exe can't be started from the
// unzipped folder; Mono starts this managed .exe without one. It hands its arguments on to that
// script through python3, lets its output through and returns its exit code. downloads.py puts the
// script's absolute path in place of SCRIPT_PATH and compiles this file with mcs.
using System.Diagnostics;

public static class Launcher
{
    public static int Main(string[] aArgs)
    {
        string cArgs = "\"SCRIPT_PATH\"";
        foreach (string cArg in aArgs)
        {
            cArgs = cArgs + " \"" + cArg + "\"";
        }
        ProcessStartInfo oStart = new ProcessStartInfo("python3", cArgs);
        oStart.UseShellExecute = false;
        using (Process oProc = Process.Start(oStart))
        {
            oProc.WaitForExit();
            return oProc.ExitCode;
        }
    }
}
