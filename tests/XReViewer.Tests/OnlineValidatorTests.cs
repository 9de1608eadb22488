/*
 * Tests OnlineValidator.Validate against a local python3 server from stubs/online-validator,
 * started for each test instance. The constructor passes 0 so the server picks a free port, then
 * reads its first output line as the validate URL. The private Validate helper writes a URL into
 * XREVIEWER_VALIDATOR_URL before every call. Dispose clears that variable and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace XReViewer.Tests
{
    /// <summary>
    /// Runs OnlineValidator against the stand-in of the service in stubs/online-validator.
    /// </summary>
    public class OnlineValidatorTests : IDisposable
    {
        private Process oServer;
        private string cUrl;

        public OnlineValidatorTests()
        {
            ProcessStartInfo oStart = new ProcessStartInfo("python3", "\"" + Path.Combine(TestSupport.RepoDir(), "stubs", "online-validator", "server.py") + "\" 0");
            oStart.UseShellExecute = false;
            oStart.RedirectStandardOutput = true;
            oServer = Process.Start(oStart);
            // Blocks until the server prints its URL, so no test runs before it is known.
            cUrl = oServer.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XREVIEWER_VALIDATOR_URL", null);
            oServer.Kill();
            oServer.Dispose();
        }

        private OnlineRunResult Validate(string cUrlToUse, string cFile)
        {
            // Set on every call, so one test can aim calls at different URLs.
            Environment.SetEnvironmentVariable("XREVIEWER_VALIDATOR_URL", cUrlToUse);
            return OnlineValidator.Validate(TestSupport.DataFile(cFile));
        }

        [Fact]
        public void XRechnungPassesWithReport()
        {
            OnlineRunResult oRes = Validate(cUrl, "cii-invoice.xml");
            // ErrorMessage is shown if the request itself fails.
            Assert.True(oRes.Success, oRes.ErrorMessage);
            Assert.True(oRes.Valid);
            Assert.True(oRes.Acceptable);
            Assert.Contains("<td>cii-invoice.xml</td>", oRes.ReportHtml);
            Assert.Contains("CII CrossIndustryInvoice", oRes.ReportHtml);
        }

        [Fact]
        public void FileWithoutXRechnungIdentifierFailsWithExplanation()
        {
            OnlineRunResult oRes = Validate(cUrl, "broken-invoice.xml");
            Assert.True(oRes.Success, oRes.ErrorMessage);
            Assert.False(oRes.Valid);
            Assert.Contains("nennt keine XRechnung", oRes.ValidityExplanation);
        }

        [Fact]
        public void UnreachableOrRefusingServiceGivesAnError()
        {
            // Binding to port 0 and stopping again yields a port that is almost surely unused, so
            // connecting to it is refused.
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int nPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            OnlineRunResult oRes = Validate("http://127.0.0.1:" + nPort + "/api/validate", "ubl-invoice.xml");
            Assert.False(oRes.Success);
            Assert.NotEqual("", oRes.ErrorMessage);

            // Same server, but with a path it does not serve; the HTTP status must appear in
            // ErrorMessage.
            oRes = Validate(cUrl.Replace("/api/validate", "/api/unbekannt"), "ubl-invoice.xml");
            Assert.False(oRes.Success);
            Assert.Contains("Status NotFound", oRes.ErrorMessage);
        }
    }
}
