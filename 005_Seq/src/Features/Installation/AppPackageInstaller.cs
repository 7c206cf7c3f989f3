/*
 * Installs and updates hosted apps from packages on a NuGet feed. Both public paths go through
 * GetOrInstallAsync, which re-checks the install policy and asks the package store for the
 * package. Interrogate then builds a HostedApp, either from a *.d.json definition file in the
 * package binaries or, when there is none, from the output of the app host run with "app define".
 * The result is stored in the document session. An install gives it a new id. An update keeps the
 * existing id and reloads every instance of that app through the runner.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Seq.Config;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Engine;
using Seq.Engine.Internal.OS;
using Seq.Features.Apps.Runner;
using Seq.Features.Apps.Runner.OutOfProcess;
using Seq.Features.Installation.Definitions;
using Seq.Metastore;
using Serilog;

namespace Seq.Features.Installation;

class AppPackageInstaller : IAppPackageInstaller
{
    readonly IAppRunner _runner;
    readonly AppPackageStore _store;
    /// <summary>
    /// Shared session for loading feeds, apps and instances and for storing apps. Writes here go
    /// through whatever commit the owner of the session performs.
    /// </summary>
    readonly DocumentSession _keyValueStore;
    readonly IHostExecutable _appHostExecutable;
    readonly SeqAppHostConfig _appHostConfig;
    readonly ILogger _log = Log.ForContext<AppPackageInstaller>();

    public AppPackageInstaller(IAppRunner runner, AppPackageStore store, DocumentSession keyValueStore, IHostExecutable appHostExecutable, SeqAppHostConfig appHostConfig)
    {
        _runner = runner;
        _store = store;
        _keyValueStore = keyValueStore;
        _appHostExecutable = appHostExecutable;
        _appHostConfig = appHostConfig;
    }

    /// <summary>
    /// Always creates a new HostedApp document with a freshly generated id, even when the same
    /// package was installed before. force is left at its default of false on this path.
    /// </summary>
    public async Task<HostedApp> InstallPackageAsync(string nuGetFeedId, string packageId, string version)
    {
        var package = await GetOrInstallAsync(nuGetFeedId, packageId, version);

        var app = Interrogate(package, nuGetFeedId);
        app.Id = _keyValueStore.NewId<HostedApp>();

        _keyValueStore.Store(app);

        _log.Information("Installed {AppId} from {PackageId} {Version} (from {NuGetFeedId})", app.Id, app.Package!.PackageId, app.Package!.Version, nuGetFeedId);

        return app;
    }

    /// <summary>
    /// Returns the stored app unchanged in two places, so that no document is rewritten and no
    /// instance reloaded. The first is when the requested version equals the installed one; this is
    /// skipped when version is null or force is set. The second is when the store resolves to the
    /// installed version. Example: installed 1.2.0 and version null; the store resolves 1.2.0, so
    /// the existing app is returned.
    /// </summary>
    public async Task<HostedApp> UpdatePackageAsync(string hostedAppId, string? version, bool force)
    {
        var existing = _keyValueStore.Load<HostedApp>(hostedAppId);

        // Apps that were not created from a package have no Package, so there is no feed or
        // package id to update from.
        if (existing.Package == null)
            throw new InvalidOperationException("The app " + existing.Name + " was not installed from NuGet");

        if (version != null && !force && version == existing.Package.Version)
        {
            _log.Verbose("Request to update package {PackageId} to the same version as already installed {Version}", existing.Package.PackageId, version);
            return existing;
        }
            
        var package = await GetOrInstallAsync(existing.Package.NuGetFeedId, existing.Package.PackageId, version, force);

        if (!force && package.Version == existing.Package.Version)
        {
            _log.Verbose("Request to update package {PackageId} found the same version {Version} on the feed", existing.Package.PackageId, package.Version);
            return existing;
        }

        var app = Interrogate(package, existing.Package.NuGetFeedId);
        // Reusing the existing id makes Store replace the app document, so AppInstance records
        // whose AppId points at it still match.
        app.Id = existing.Id;

        _keyValueStore.Store(app);

        // Only instances whose AppId equals this app's id are reloaded, so they pick up the new
        // binaries and definition. Instances of other apps keep running.
        var instances = _keyValueStore.LoadAll<AppInstance>().Where(inst => inst.AppId == existing.Id).ToList();
        foreach (var inst in instances)
        {
            _runner.Reload(inst.Id);
        }

        return app;
    }

    async Task<InstalledPackage> GetOrInstallAsync(string nuGetFeedId, string packageId, string? version, bool force = false)
    {
        // Acts as the shared gate for both install and update. Any effective policy other than
        // AllowAll logs a fatal event and ends the process with exit code 1.
        if (_appHostConfig.GetEffectiveInstallPolicy() != AppPackageInstallPolicy.AllowAll)
        {
            Log.Fatal("App install policy {AppInstallPolicy} appears to have been bypassed", _appHostConfig.InstallPolicy);
            Environment.Exit(1);
            throw new System.Security.SecurityException("Fallback security check failed.");
        }
            
        var feed = _keyValueStore.Load<NuGetFeed>(nuGetFeedId);
        var package = await _store.GetOrInstallAsync(feed, packageId, version, force);
        return package;
    }

    HostedApp Interrogate(InstalledPackage package, string nuGetFeedId)
    {
        _log.Information("Interrogating {PackageId} at {PackagePath}", package.PackageId, package.BinaryPath);

        HostedApp app;
        // Sorting by path makes the "first" definition stable when a package contains several
        // *.d.json files.
        var appDefinitions = Directory.GetFiles(package.BinaryPath, "*.d.json").OrderBy(p => p).ToList();
        if (appDefinitions.Any())
        {
            if (appDefinitions.Count != 1)
                _log.Warning("Multiple app definition files {Definitions} were found in {BinaryPath}, only the first will be loaded", appDefinitions.ToArray(), package.BinaryPath);

            var appDefinitionFile = appDefinitions.First();
            _log.Information("Reading app definition from file {DefinitionFile}", appDefinitionFile);

            app = ReadFromDefinition(appDefinitionFile);
        }
        else
        {
            _log.Information("Reading app definition from .NET assembly metadata");

            app = ReadFromAssemblies(package);
        }

        // Package metadata is attached after reading, so apps from either definition source carry
        // the same feed, id, version, authors, icon and license details.
        app.Package = new AppPackage(nuGetFeedId, package.PackageId, package.Version)
        {
            Authors = package.Authors,
            Icon = package.Icon,
            IconUrl = package.IconUrl,
            LicenseUrl = package.LicenseUrl
        };
        return app;
    }

    static HostedApp ReadFromDefinition(string definitionFile)
    {
        using var reader = File.OpenText(definitionFile);
        return AppDefinitionReader.Read(reader);
    }

    HostedApp ReadFromAssemblies(InstalledPackage package)
    {
        // Runs the app host with "app define" against the package binary path and parses its
        // standard output as the app definition.
        var (executable, args) = _appHostExecutable.GetPathAndArgs("app define");
        
        var result = CaptiveProcess.Run(
            executable, args, 
            out var stdout, 
            out var stderr,
            package.BinaryPath);

        if (result != 0)
        {
            Log.Error("Interrogation of package {PackageId} failed with code {ExitCode}; {StdErr}{StdOut}", package.PackageId, result, stderr, stdout);
            var message = $"Package {package.PackageId} could not be interrogated for app configuration";
            // The error text prefers trimmed stderr and falls back to stdout only when stderr is
            // blank. If both are blank, the message ends after "app configuration".
            if (!String.IsNullOrWhiteSpace(stderr))
                message += ": " + stderr.Trim();
            else if (!String.IsNullOrWhiteSpace(stdout))
                message += ": " + stdout.Trim();
            
            throw new SeqUserException(message);
        }

        using var reader = new StringReader(stdout);
        return AppDefinitionReader.Read(reader);
    }
}
