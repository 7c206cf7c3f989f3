/*
 * Asks the update service for the latest release, sending the installed version with the request,
 * and saves the answer in one fixed settings document. The check is skipped when disabled in
 * settings. Every failure is logged and swallowed, so callers never see an exception from it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Seq.Config;
using Seq.Data.Settings;
using Seq.Data.Updates;
using Seq.Engine.Installation;
using Seq.Metastore;
using Seq.Server.Features.Settings;
using Newtonsoft.Json;
using Serilog;

namespace Seq.Server.Features.Updates;

class UpdateChecker(
    DocumentStore documentStore,
    SystemSettings settings,
    SeqServicesConfig config,
    IHttpClientFactory httpClientFactory)
{
    readonly DocumentStore _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
    readonly SystemSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    readonly SeqServicesConfig _config = config ?? throw new ArgumentNullException(nameof(config));
    readonly IHttpClientFactory _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    readonly ILogger _log = Log.ForContext<UpdateChecker>();

    public async Task CheckNow(CancellationToken cancel)
    {
        if (!_settings.Current.CheckForUpdates)
        {
            Log.Debug("Update check is disabled; skipping");
            return;
        }

        try
        {
            var baseUri = _config.ServicesBaseUri ?? "https://updates.example";
            // A trailing slash is required when combining URIs. Without it, a base such as
            // host/seq combined with "api/..." would replace "seq" instead of being appended after
            // it.
            if (!baseUri.EndsWith('/'))
                baseUri += "/";

            var client = _httpClientFactory.CreateClient();

            var requestUri = new Uri(
                new Uri(baseUri),
                $"api/releases/latest?installedVersion={Program.Version}");

            using var response = await client.GetAsync(requestUri, cancel);
            // On a non-success status the stored version is left unchanged.
            if (!response.IsSuccessStatusCode)
            {
                _log.Error("The update check failed with {StatusCode}/{ReasonPhrase}", response.StatusCode, response.ReasonPhrase);
                return;
            }

            var responseJson = await response.Content.ReadAsStringAsync(cancel);
            
            var available = JsonConvert.DeserializeObject<LatestReleasePart>(responseJson);
            _log.Debug("Latest version information {@VersionInfo} retrieved", available);
            
            using var session = _documentStore.BeginSession();
            // There is only ever one document, under this fixed ID. It is created on the first
            // successful check and updated in place after that.
            if (!session.TryLoad<LatestAvailableVersion>("latestavailableversion-single", out var latestAvailableVersion))
            {
                latestAvailableVersion = new LatestAvailableVersion(available.LatestRelease)
                {
                    Id = "latestavailableversion-single"
                };
            }
            else
            {
                latestAvailableVersion.Version = available.LatestRelease;
            }
            
            session.Store(latestAvailableVersion);
            _log.Debug("Latest version information stored");
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not check for updates");
        }
    }
    
}
