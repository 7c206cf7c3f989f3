/*
 * Checks installed apps for newer package versions and marks each app that has one. It reads all
 * apps and feeds in one session. It then asks the package store about each app whose feed it
 * knows, and writes the flag in a new, short session for each update found. One app's failure is
 * logged and the loop moves on, while a failure in loading is logged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Metastore;
using Seq.Server.Features.Installation;
using Seq.Server.Features.Settings;
using Serilog;

namespace Seq.Server.Features.Updates;

class PackageUpdateChecker(
    DocumentStore documentStore,
    SystemSettings settings,
    AppPackageStore appPackageStore)
{
    readonly DocumentStore _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
    readonly SystemSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    readonly AppPackageStore _appPackageStore = appPackageStore;
    readonly ILogger _log = Log.ForContext<PackageUpdateChecker>();

    public async Task CheckNow()
    {
        // The setting is read on every call, so turning it off takes effect at the next check.
        if (!_settings.Current.CheckForPackageUpdates)
        {
            Log.Debug("Package update check is disabled; skipping");
            return;
        }

        try
        {
            HostedApp[] apps;
            var feeds = new Dictionary<string, NuGetFeed>();
            using (var session = _documentStore.BeginSession())
            {
                // Don't consider apps that already have an update available; there's no point in checking.
                apps = session.LoadAll<HostedApp>().Where(a => a.Package is { UpdateAvailable: false }).ToArray();

                // Feeds are keyed by Id. A duplicate Id would make ToDictionary throw, which is
                // caught by the outer catch and ends the whole check.
                feeds = session.LoadAll<NuGetFeed>().ToDictionary(feed => feed.Id);
            }

            foreach (var app in apps)
            {
                // If the app is using the NuGetFeed owned by AppPackageStore, we can ask it
                // instead of just asking nuget.org -- respecting internal feeds etc.
                if (feeds.TryGetValue(app.Package.NuGetFeedId, out var feed))
                {
                    try
                    {
                        var updateCheck = await _appPackageStore.TryGetUpdateAsync(
                            feed,
                            app.Package.PackageId,
                            app.Package.Version);

                        if (updateCheck.IsUpdateAvailable(out var version))
                        {
                            _log.Information("Updated version {Version} is available for {PackageId}",
                                version!, app.Package.PackageId);

                            using (var session = _documentStore.BeginSession())
                            {
                                // The app is loaded again in a fresh session rather than reusing
                                // the earlier copy, so the flag is written onto the current stored
                                // document.
                                var hostedApp = session.Load<HostedApp>(app.Id);
                                hostedApp.Package.UpdateAvailable = true;
                                session.Store(hostedApp);
                            }
                        }

                        continue;
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Could not check app {AppId} package {PackageId} for updates",
                            app.Id, app.Package.PackageId);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not check for package updates");
        }
    }
}
