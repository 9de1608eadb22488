using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace XReViewer
{
    // Ruft den Online-Validator fuer E-Rechnungen auf und
    // liefert den vollstaendigen HTML-Report sowie die Status-Felder zurueck.
    public static class OnlineValidator
    {
        /// <summary>
        /// The field name "erechnung" and the multipart form below must match what this endpoint
        /// expects, otherwise the request is rejected. The environment variable
        /// XREVIEWER_VALIDATOR_URL, when set, takes its place.
        /// </summary>
        private const string API_URL = "https://erechnungsvalidator.service-bw.de/api/validate";

        static OnlineValidator()
        {
            // Forces TLS 1.2 once per process, since the .NET Framework 4.5 default may not
            // negotiate with the service; failure to set it is ignored and the request is still
            // attempted.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
        }

        // Synchroner Aufruf (blockiert bis zu 60 s) -- auf einem Hintergrund-Thread nutzen!
        public static OnlineRunResult Validate(string cXmlFile)
        {
            OnlineRunResult oResult = new OnlineRunResult();
            try
            {
                using (HttpClient oClient = new HttpClient())
                {
                    oClient.Timeout = TimeSpan.FromSeconds(60);

                    // Eingabefeld heisst "erechnung".
                    ByteArrayContent oFile = new ByteArrayContent(File.ReadAllBytes(cXmlFile));
                    oFile.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

                    MultipartFormDataContent oForm = new MultipartFormDataContent();
                    oForm.Add(oFile, "erechnung", Path.GetFileName(cXmlFile));

                    // Blocking on .Result; calling this from the UI thread freezes the form for up
                    // to the 60 s timeout.
                    HttpResponseMessage oResp = oClient.PostAsync(Environment.GetEnvironmentVariable("XREVIEWER_VALIDATOR_URL") ?? API_URL, oForm).Result;

                    // A non-success status returns early with Success still false and only the
                    // status in ErrorMessage.
                    if (!oResp.IsSuccessStatusCode)
                    {
                        oResult.ErrorMessage = "Der Online-Validator antwortete mit Status " + oResp.StatusCode + ".";
                        return oResult;
                    }

                    string cBody = oResp.Content.ReadAsStringAsync().Result;

                    JavaScriptSerializer oSer = new JavaScriptSerializer();
                    // The default JSON length limit would reject the response because the report
                    // carries the full rendered HTML.
                    oSer.MaxJsonLength = int.MaxValue;   // Report enthaelt das gerenderte HTML

                    // Missing "validation", "valid" or "acceptable" keys or wrong types throw and
                    // end in the catch, so Success is reset to false.
                    Dictionary<string, object> oRoot = (Dictionary<string, object>)oSer.DeserializeObject(cBody);
                    Dictionary<string, object> oValidation = (Dictionary<string, object>)oRoot["validation"];

                    oResult.Success = true;
                    oResult.Valid = (bool)oValidation["valid"];
                    oResult.Acceptable = (bool)oValidation["acceptable"];
                    oResult.ValidityExplanation = AsString(oValidation, "validityExplanation");
                    oResult.AcceptabilityExplanation = AsString(oValidation, "acceptabilityExplanation");
                    oResult.ReportHtml = AsString(oValidation, "report");
                }
            }
            catch (Exception ex)
            {
                // Timeouts, unreadable files and malformed JSON all arrive here; ErrorMessage
                // carries the text of the innermost exception, since .Result wraps the real cause.
                oResult.Success = false;
                oResult.ErrorMessage = ex.GetBaseException().Message;
            }
            return oResult;
        }

        private static string AsString(Dictionary<string, object> oDict, string cKey)
        {
            object oValue;
            // Missing or null keys give an empty string, so callers never see null for
            // explanations or the report.
            return oDict.TryGetValue(cKey, out oValue) && oValue != null ? oValue.ToString() : "";
        }
    }
}
