using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace XReViewer.Tests
{
    /// <summary>
    /// Runs KositValidator against the stand-in in stubs/kosit, installed into a temporary config
    /// folder (the place BaseDir() maps to under Mono).
    /// </summary>
    public class KositValidatorTests : IDisposable
    {
        private string cConfigHome;
        private string cOldConfigHome;

        public KositValidatorTests()
        {
            cOldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            cConfigHome = Path.Combine(Path.GetTempPath(), "xREViewer_Config_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cConfigHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cOldConfigHome);
            if (Directory.Exists(cConfigHome))
            {
                Directory.Delete(cConfigHome, true);
            }
        }

        private static void InstallStandIn()
        {
            ProcessStartInfo oStart = new ProcessStartInfo("bash", "\"" + Path.Combine(TestSupport.RepoDir(), "stubs", "kosit", "install") + "\"");
            oStart.UseShellExecute = false;
            oStart.RedirectStandardOutput = true;
            using (Process oProc = Process.Start(oStart))
            {
                oProc.StandardOutput.ReadToEnd();
                oProc.WaitForExit();
                Assert.Equal(0, oProc.ExitCode);
            }
        }

        [Fact]
        public void InstalledValidatorChecksAndClearCacheRemovesIt()
        {
            Assert.False(KositValidator.IsFullySetUp());
            InstallStandIn();
            Assert.True(KositValidator.IsFullySetUp());
            string cJava = KositValidator.EnsureJava();
            string cJar = KositValidator.EnsureJar();
            string cScenario = KositValidator.EnsureScenario();
            Assert.EndsWith("java.exe", cJava);
            Assert.EndsWith("validator-stub-standalone.jar", cJar);
            Assert.EndsWith("scenarios.xml", cScenario);

            KositRunResult oGood = KositValidator.Validate(TestSupport.DataFile("ubl-invoice.xml"), cJava, cJar, cScenario);
            Assert.True(oGood.IsValid, oGood.ErrorMessage + oGood.StdErr);
            Assert.EndsWith("ubl-invoice-report.html", oGood.ReportHtmlPath);
            Assert.Contains("<td>ubl-invoice.xml</td>", File.ReadAllText(oGood.ReportHtmlPath));

            KositRunResult oBad = KositValidator.Validate(TestSupport.DataFile("broken-invoice.xml"), cJava, cJar, cScenario);
            Assert.True(oBad.Started);
            Assert.Equal(1, oBad.ExitCode);
            Assert.False(oBad.IsValid);
            Assert.Contains("nennt keine XRechnung", oBad.StdOut);

            KositValidator.ClearCache();
            Assert.False(KositValidator.IsFullySetUp());
            Assert.False(Directory.Exists(Path.Combine(cConfigHome, "xREViewer")));
        }

        [Fact]
        public void MissingValidatorProgramIsReportedAsNotStarted()
        {
            string cFile = TestSupport.DataFile("ubl-invoice.xml");
            KositRunResult oRes = KositValidator.Validate(cFile, Path.Combine(cConfigHome, "java.exe"), cFile, cFile);
            Assert.False(oRes.Started);
            Assert.NotEqual("", oRes.ErrorMessage);
        }
    }
}
