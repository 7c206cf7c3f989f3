/*
 * Looks for newer NuGet package versions of hosted apps and marks each app that has one. CheckNow
 * reads a snapshot of the apps not yet flagged, plus every feed, in one short session. It then
 * asks the package store about each app with no session open. A positive answer is written back
 * through a fresh session for that app only. A failure for one app is logged and the loop moves
 * on; a failure while loading is logged and ends the run without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Features.Installation;
using Seq.Features.Installation.Nuget;
using Seq.Features.Settings;
using Seq.Metastore;
using Serilog;

namespace Seq.Features.Updates;

class PackageUpdateChecker
{
    readonly DocumentStore _documentStore;
    readonly SystemSettings _settings;
    readonly AppPackageStore _appPackageStore;
    readonly ILogger _log = Log.ForContext<PackageUpdateChecker>();
    
    public PackageUpdateChecker(DocumentStore documentStore, SystemSettings settings, AppPackageStore appPackageStore)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _appPackageStore = appPackageStore;
    }

    public async Task CheckNow()
    {
        if (!_settings.Current.CheckForPackageUpdates)
        {
            Log.Debug("Package update check is disabled; skipping");
            return;
        }

        try
        {
            HostedApp[] apps;
            Dictionary<string, NuGetFeed> feeds;
            
            using (var session = _documentStore.BeginSession())
            {
                // Apps with no package are skipped, and so are apps already flagged, so this pass
                // never clears UpdateAvailable once it has been set.
                apps = session.LoadAll<HostedApp>().Where(a => a.Package is {UpdateAvailable: false}).ToArray();
                // ToDictionary throws on a duplicate feed Id; the outer catch then logs it and no
                // app is checked.
                feeds = session.LoadAll<NuGetFeed>().ToDictionary(f => f.Id);
            }
            
            foreach (var app in apps)
            {
                // An app whose feed id matches no stored feed is skipped without logging.
                if (!feeds.TryGetValue(app.Package.NuGetFeedId, out var feed))
                    continue;
                
                try
                {
                    var result = await _appPackageStore.TryGetUpdateAsync(feed, app.Package.PackageId, app.Package.Version);
                    if (result.IsUpdateAvailable(out var newVersion))
                    {            
                        _log.Information("Updated version {Version} is available for {PackageId}", newVersion, app.Package.PackageId);
                        // The app is reloaded by Id and only its flag is changed, rather than
                        // storing the snapshot taken earlier. Any exception from this write is
                        // handled by the per-app catch below.
                        using (var session = _documentStore.BeginSession())
                        {
                            var stored = session.Load<HostedApp>(app.Id);
                            stored.Package.UpdateAvailable = true;
                            session.Store(stored);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catching per app keeps one unreachable feed or bad package from stopping the
                    // checks for the remaining apps.
                    _log.Error(ex, "Could not check app {AppId} package {PackageId} for updates", app.Id, app.Package.PackageId);
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the per-app loop body, which in practice means the
            // initial session, load or feed map.
            _log.Error(ex, "Could not check for package updates");
        }
    }
}
