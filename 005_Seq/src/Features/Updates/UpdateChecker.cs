/*
 * Asks a remote release service which Seq release is the latest and saves the answer as a single
 * stored document. CheckNow builds the request URI from the configured services base, sending the
 * installed version, then reads and deserializes the JSON reply into LatestReleasePart. It stores
 * the version under one fixed document Id, creating that document on the first run and overwriting
 * its Version afterwards. Any failure, including a non-success status, is logged and the stored
 * value is left as it was.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Seq.Config;
using Seq.Data.Updates;
using Seq.Features.Settings;
using Seq.Metastore;
using Serilog;

namespace Seq.Features.Updates;

class UpdateChecker
{
    readonly DocumentStore _documentStore;
    readonly SystemSettings _settings;
    readonly SeqServicesConfig _config;
    readonly IHttpClientFactory _httpClientFactory;
    readonly ILogger _log = Log.ForContext<UpdateChecker>();

    public UpdateChecker(
        DocumentStore documentStore,
        SystemSettings settings,
        SeqServicesConfig config,
        IHttpClientFactory httpClientFactory)
    {
        _documentStore      = documentStore      ?? throw new ArgumentNullException(nameof(documentStore));
        _settings           = settings           ?? throw new ArgumentNullException(nameof(settings));
        _config             = config             ?? throw new ArgumentNullException(nameof(config));
        _httpClientFactory  = httpClientFactory  ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    public async Task CheckNow(CancellationToken cancel)
    {
        if (!_settings.Current.CheckForUpdates)
        {
            Log.Debug("Update check is disabled; skipping");
            return;
        }

        try
        {
            // With no configured base address, a built-in default is used.
            var baseUri = _config.ServicesBaseUri ?? "https://galvavo.co";
            // Uri(base, relative) replaces the last path segment unless the base ends in a slash.
            // For example, a base path of /svc plus api/releases/latest gives
            // /api/releases/latest, while /svc/ gives /svc/api/releases/latest.
            if (!baseUri.EndsWith('/')) baseUri += "/";
            var httpClient = _httpClientFactory.CreateClient();

            // The running version goes in the query string, so the service sees which version is
            // installed.
            var uri = new Uri(new Uri(baseUri), $"api/releases/latest?installedVersion={Program.Version}");
            using (var response = await httpClient.GetAsync(uri, cancel))
            {
                // Returning here leaves the previously stored latest version untouched.
                if (!response.IsSuccessStatusCode)
                {
                    _log.Error("The update check failed with {StatusCode}/{ReasonPhrase}", response.StatusCode, response.ReasonPhrase);
                    return;
                }

                var latestReleaseJson = await response.Content.ReadAsStringAsync(cancel);
                var releaseInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<LatestReleasePart>(latestReleaseJson)!;
                _log.Debug("Latest version information {@VersionInfo} retrieved", releaseInfo);

                using var session = _documentStore.BeginSession();
                LatestAvailableVersion latestVersion;

                // The fixed Id means there is only ever one latest-version document. It is created
                // when missing and updated in place otherwise.
                if (!session.TryLoad("latestavailableversion-single", out latestVersion))
                {
                    latestVersion = new LatestAvailableVersion(releaseInfo.LatestRelease)
                    {
                        Id = "latestavailableversion-single"
                    };
                }
                else
                {
                    // A reply without a latestRelease value sets Version to null on an existing
                    // document.
                    latestVersion.Version = releaseInfo.LatestRelease;
                }

                session.Store(latestVersion);
                _log.Debug("Latest version information stored");
            }
        }
        catch (Exception ex)
        {
            // This catch also receives OperationCanceledException when the token is cancelled
            // mid-request, so cancellation is logged as an error here instead of propagating.
            _log.Error(ex, "Could not check for updates");
        }
    }
}
