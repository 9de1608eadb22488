/*
 * Tests the first-time KoSIT setup and KositValidator.Validate end to end. The constructor points
 * XDG_CONFIG_HOME at a fresh temporary folder so BaseDir() resolves inside it. Dispose restores
 * the old value, clears the download URL variable, kills any download server and deletes the
 * folder. The main test starts a python3 download server, drives KositSetupForm without showing
 * it, validates a good and a broken invoice, then clears the cache. The other tests reach the
 * checksum check by reflection, run Validate with a shell script as java.exe, and give it a
 * program that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace XReViewer.Tests
{
    /// <summary>
    /// Runs the first-time KoSIT setup against the download stand-in in stubs/kosit, with a
    /// temporary config folder (the place BaseDir() maps to under Mono), and the validator it sets up.
    /// </summary>
    public class KositValidatorTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, because the GUID in "N" form keeps runs from sharing a folder.
        /// </summary>
        private string cConfigHome;
        /// <summary>
        /// May be null; it is restored in Dispose so later tests see the environment unchanged.
        /// </summary>
        private string cOldConfigHome;
        /// <summary>
        /// Stays null in tests that never call StartDownloadService, which is why Dispose checks
        /// it.
        /// </summary>
        private Process oServer;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own config folder.
        /// </summary>
        public KositValidatorTests()
        {
            cOldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            cConfigHome = Path.Combine(Path.GetTempPath(), "xREViewer_Config_" + Guid.NewGuid().ToString("N"));
            // Set before any KositValidator call, since every path the tests check must resolve
            // under this folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cConfigHome);
        }

        // Starts the download stand-in on a free port and points the setup at it.
        private void StartDownloadService()
        {
            // The trailing 0 lets the server choose a free port, so the URL is only known from the
            // server's output.
            ProcessStartInfo oStart = new ProcessStartInfo("python3", "\"" + Path.Combine(TestSupport.RepoDir(), "stubs", "kosit", "downloads.py") + "\" 0");
            oStart.UseShellExecute = false;
            oStart.RedirectStandardOutput = true;
            oServer = Process.Start(oStart);
            // ReadLine blocks until the script writes its first line, and that line becomes the
            // base URL the setup downloads from.
            Environment.SetEnvironmentVariable("XREVIEWER_DOWNLOAD_URL", oServer.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cOldConfigHome);
            // Cleared so a later test that does not start a server gets no stale URL.
            Environment.SetEnvironmentVariable("XREVIEWER_DOWNLOAD_URL", null);
            if (oServer != null)
            {
                // Dispose alone does not end the child process, so Kill comes first.
                oServer.Kill();
                oServer.Dispose();
            }
            // The folder may never have been created if the test ran no setup.
            if (Directory.Exists(cConfigHome))
            {
                Directory.Delete(cConfigHome, true);
            }
        }

        [Fact]
        public void SetupDownloadsTheValidatorThatChecksAndClearCacheRemovesIt()
        {
            StartDownloadService();
            // Precondition: an empty config folder means nothing is set up yet.
            Assert.False(KositValidator.IsFullySetUp());
            KositSetupForm oDlg = new KositSetupForm();
            // Raises Shown as ShowDialog would; its handler starts the worker.
            typeof(Form).GetMethod("OnShown", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(EventArgs) }, null).Invoke(oDlg, new object[] { EventArgs.Empty });
            // Polls every 100 ms, at most 600 times (60 seconds), and stops early once the worker
            // reports IsDone.
            for (int nWait = 0; nWait < 600 && !oDlg.IsDone; nWait++)
            {
                Thread.Sleep(100);
            }
            // Without a message loop no timer fires, so the tick handler is called by hand to turn
            // the finished worker into a DialogResult. ErrorMessage is shown if that fails.
            TestSupport.Call(oDlg, "OnTick", oDlg, EventArgs.Empty);
            Assert.True(oDlg.DialogResult == DialogResult.OK, oDlg.ErrorMessage);
            // All three installed paths must lie under BaseDir, which is inside the temporary
            // config folder.
            Assert.StartsWith(KositValidator.BaseDir(), oDlg.JavaExePath);
            Assert.StartsWith(KositValidator.BaseDir(), oDlg.JarPath);
            Assert.StartsWith(KositValidator.BaseDir(), oDlg.ScenarioPath);
            Assert.True(KositValidator.IsFullySetUp());

            // The report file is named after the input, so ubl-invoice.xml yields
            // ubl-invoice-report.html.
            KositRunResult oGood = KositValidator.Validate(TestSupport.DataFile("ubl-invoice.xml"), oDlg.JavaExePath, oDlg.JarPath, oDlg.ScenarioPath);
            Assert.True(oGood.IsValid, oGood.ErrorMessage + oGood.StdErr);
            Assert.EndsWith("ubl-invoice-report.html", oGood.ReportHtmlPath);
            Assert.Contains("<td>ubl-invoice.xml</td>", File.ReadAllText(oGood.ReportHtmlPath));

            // The process must start and end with exit code 1, and the explanation is read from
            // its stdout.
            KositRunResult oBad = KositValidator.Validate(TestSupport.DataFile("broken-invoice.xml"), oDlg.JavaExePath, oDlg.JarPath, oDlg.ScenarioPath);
            Assert.True(oBad.Started);
            Assert.Equal(1, oBad.ExitCode);
            Assert.False(oBad.IsValid);
            Assert.Contains("nennt keine XRechnung", oBad.StdOut);

            // Clearing must remove the whole xREViewer folder, not just its contents.
            KositValidator.ClearCache();
            Assert.False(KositValidator.IsFullySetUp());
            Assert.False(Directory.Exists(Path.Combine(cConfigHome, "xREViewer")));
        }

        [Fact]
        public void DownloadWithAnotherChecksumIsDeletedWithAMessage()
        {
            string cFile = TestSupport.TempFile("jre_download.zip", "nicht die erwarteten Bytes");
            // VerifySha256 is private static, so it is fetched by reflection. Exceptions it throws
            // arrive wrapped in TargetInvocationException, which is why the inner message is
            // checked.
            MethodInfo oVerify = typeof(KositValidator).GetMethod("VerifySha256", BindingFlags.Static | BindingFlags.NonPublic);
            // The expected value is passed as "sha256:" followed by 64 hex digits.
            TargetInvocationException oEx = Assert.Throws<TargetInvocationException>(() => oVerify.Invoke(null, new object[] { cFile, "sha256:" + new string('0', 64) }));
            Assert.Equal("Die Pr\u00fcfsumme der heruntergeladenen Datei jre_download.zip stimmt nicht.", oEx.InnerException.Message);
            // A failed check must also delete the downloaded file.
            Assert.False(File.Exists(cFile));
        }

        [Fact]
        public async Task ValidatorLoggingMuchToStderrIsReadToTheEnd()
        {
            // A Java runtime that logs more to stderr than a pipe holds before it writes its result.
            string cJava = TestSupport.TempFile("java.exe", "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' W >&2\necho 'acceptable'\n");
            // WriteAllText creates the script without the run bit; WaitForExit makes sure chmod
            // has finished before Validate starts it.
            Process.Start("chmod", "+x \"" + cJava + "\"").WaitForExit();
            string cFile = TestSupport.DataFile("ubl-invoice.xml");
            // A pool thread lets the test give up: WhenAny returns the 60-second delay task if
            // Validate has not finished by then.
            Task<KositRunResult> oRun = Task.Run(() => KositValidator.Validate(cFile, cJava, cFile, cFile));
            Assert.True(oRun == await Task.WhenAny(oRun, Task.Delay(60000)), "Validate blockiert");
            KositRunResult oRes = await oRun;
            Assert.Equal(0, oRes.ExitCode);
            // All 300000 stderr bytes must arrive, along with the stdout line written after them.
            Assert.Equal(300000, oRes.StdErr.Length);
            Assert.Contains("acceptable", oRes.StdOut);
        }

        [Fact]
        public void MissingValidatorProgramIsReportedAsNotStarted()
        {
            string cFile = TestSupport.DataFile("ubl-invoice.xml");
            // No setup ran in this test, so this java.exe does not exist. Validate must report
            // Started false with a message rather than throw.
            KositRunResult oRes = KositValidator.Validate(cFile, Path.Combine(cConfigHome, "java.exe"), cFile, cFile);
            Assert.False(oRes.Started);
            Assert.NotEqual("", oRes.ErrorMessage);
        }
    }
}
