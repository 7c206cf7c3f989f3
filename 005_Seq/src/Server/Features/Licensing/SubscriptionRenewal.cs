/*
 * Renews a subscription license once it is within ten days of expiry. It loads the stored server
 * license in a document session and returns early unless the license is a subscription with an
 * expiry date and the current UTC time is past the check point. It then posts the current license
 * text, validates the returned text and writes it back through the same session. Any failure in
 * the request or validation is logged, and the stored text is left as it was.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Draritro;
using Serilog;
using Seq.Server.Data;
using Seq.Server.Data.License;

namespace Seq.Server.Features.Licensing
{
    class SubscriptionRenewal
    {
        readonly IDocumentStore _draritro;
        readonly ILogger _log;
        /// <summary>
        /// The number of days before `ValidToUtc` at which renewal attempts begin.
        /// </summary>
        const int StartCheckingDays = 10;

        public SubscriptionRenewal(IDocumentStore draritro)
        {
            _draritro = draritro;
            _log = Log.ForContext<SubscriptionRenewal>();
        }

        public void Check()
        {
            using (var session = _draritro.BeginSession("subscription renewal"))
            {
                var license = session.Load<Data.License.License>(Data.License.License.ServerLicenseId);

                // With no license installed, there is nothing to renew.
                if (license.LicenseText == null)
                    return;

                var parsed = LicenseParser.ParseAndValidate(license.LicenseText);
                if (parsed.SubscriptionId == null || parsed.ValidToUtc == null)
                    return;

                _log.Debug("The license is a subscription");

                // For example, a license valid to the 30th gives a check point on the 20th; up to
                // that moment, the method returns without contacting the server.
                var checkDateTime = parsed.ValidToUtc.Value.AddDays(-StartCheckingDays);
                if (DateTime.UtcNow <= checkDateTime)
                    return;

                _log.Information("The subscription expires in less than 10 days, attempting renewal");

                try
                {
                    var renewal = WebRequest.CreateHttp("https://licensing.example/Renew");
                    renewal.ContentType = "application/x-seq-license";
                    renewal.Method = "POST";

                    // The writer is disposed before `GetResponse`, so the body is flushed and the
                    // request stream closed before the response is requested.
                    using (var requestStream = renewal.GetRequestStream())
                    using (var writer = new StreamWriter(requestStream, Encoding.UTF8))
                    {
                        writer.Write(license.LicenseText);
                    }

                    var response = renewal.GetResponse();
                    _log.Information("Received an updated license; validating...");

                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            _log.Error("The renewal didn't return a response");
                            return;
                        }
                        using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            var renewedLicense = reader.ReadToEnd();
                            // Validation comes before storing: if this throws, the catch below
                            // runs and `LicenseText` is never replaced.
                            var updated = LicenseParser.ParseAndValidate(renewedLicense);
                            _log.Information("New license received; valid until {0}", updated.ValidToUtc);
                            license.LicenseText = renewedLicense;
                            session.Update(license, false);
                            _log.Information("Subscription license successfully renewed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Could not renew the subscription license");
                }
            }
        }
    }
}
