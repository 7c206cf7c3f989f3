/*
 * Installs NuGet app packages from a feed into folders under a packages root, one per feed,
 * package and version, and reports update status and embedded icons. GetOrInstallAsync reuses an
 * existing folder where it can. Otherwise it picks a repository client for the feed location,
 * resolves the version, downloads the .nupkg and extracts it with LightweightPackageInstaller. It
 * then locates the binary folder and the nuspec icon. Forced reinstalls go to a new
 * timestamp-suffixed folder, and GetStorageFolder prefers such folders, so later lookups find
 * them.
 */
using System.Xml.XPath;
using Seq.Data.Feeds;
using Seq.Engine;
using Seq.Features.Encryption;
using Seq.Features.Installation.Nuget;
using Seq.Util.SemVer;
using Serilog;

namespace Seq.Features.Installation;

class AppPackageStore
{
    /// <summary>
    /// FindPackageBinaryPath tries these in order and the first existing folder wins:
    /// Windows-specific targets first, then portable ones, with newer frameworks before older.
    /// After those come netstandard, then .NET Framework, then bare lib, and finally the package
    /// root itself.
    /// </summary>
    static readonly string[] PrioritizedContentPaths =
    [
        Path.Combine("lib", "net10.0-windows"),
        Path.Combine("lib", "net8.0-windows"),
        Path.Combine("lib", "net7.0-windows"),
        Path.Combine("lib", "net6.0-windows"),
        Path.Combine("lib", "net5.0-windows7.0"),
        Path.Combine("lib", "net5.0-windows"),

        Path.Combine("lib", "net10.0"),
        Path.Combine("lib", "net8.0"),
        Path.Combine("lib", "net7.0"),
        Path.Combine("lib", "net6.0"),
        Path.Combine("lib", "net5.0"),

        Path.Combine("lib", "netstandard2.1"),
        Path.Combine("lib", "netstandard2.0"),

        Path.Combine("lib", "net47"),
        Path.Combine("lib", "net4.7"),
        Path.Combine("lib", "net462"),
        Path.Combine("lib", "net4.6.2"),
        Path.Combine("lib", "net461"),
        Path.Combine("lib", "net4.6.1"),
        Path.Combine("lib", "net46"),
        Path.Combine("lib", "net4.6"),
        Path.Combine("lib", "net452"),
        Path.Combine("lib", "net4.5.2"),
        Path.Combine("lib", "net451"),
        Path.Combine("lib", "net4.5.1"),
        Path.Combine("lib", "net45"),
        Path.Combine("lib", "net4.5"),
        Path.Combine("lib", "net40"),
        Path.Combine("lib", "net4.0"),
        "lib", ""
    ];

    readonly string _packagesPath;
    readonly IPortableEncryption _encryption;
    readonly ILogger _log = Log.ForContext<AppPackageStore>();

    public AppPackageStore(string packagesPath, IPortableEncryption encryption)
    {
        _packagesPath = packagesPath;
        _encryption = encryption;
    }

    /// <summary>
    /// With an explicit version and no force, an existing folder is returned without contacting the
    /// feed. Otherwise the feed is queried, using the latest version when none is given, and an
    /// existing install is reused unless force is set. On force, a fresh folder is used and the old
    /// one stays intact. If download or extraction throws, the folder being installed into is
    /// deleted and the exception rethrown.
    /// </summary>
    public async Task<InstalledPackage> GetOrInstallAsync(NuGetFeed feed, string packageId, string? version = null, bool force = false)
    {
        if (feed == null) throw new ArgumentNullException(nameof(feed));
        if (packageId == null) throw new ArgumentNullException(nameof(packageId));

        if (version != null)
        {
            // Checked against the requested version string as given; the later path uses the
            // version string the feed reports.
            var pre = GetStorageFolder(feed.Id, packageId, version);
            if (!force && Directory.Exists(pre))
            {
                _log.Verbose("Request for {PackageId} {Version} found it installed already at {PackagePath}", packageId, version, pre);
                return new InstalledPackage { PackageId = packageId, Version = version, Path = pre, BinaryPath = FindPackageBinaryPath(pre) };
            }
        }

        var repo = CreatePackageRepository(feed);
        using var repoDisposable = repo as IDisposable;
        var desiredVersion = version != null ? SemanticVersion.Parse(version) : await repo.FindLatestVersionAsync(packageId);
        var package = await repo.FindPackageAsync(packageId, desiredVersion) ?? throw new SeqUserException(
            $"A package with id '{packageId}' {(version == null ? "" : "at version " + version)} was not found in the feed.");

        _log.Verbose("{PackageId} found in feed at {Version}", packageId, package.Version);

        var target = GetStorageFolder(feed.Id, packageId, package.Version.ToString());
        var fullPackage = new InstalledPackage
        {
            PackageId = package.Id,
            Version = package.Version.ToString(),
            Authors = string.Join(", ", package.Authors?.ToArray() ?? Array.Empty<string>()),
            IconUrl = package.IconUrl,
            LicenseUrl = package.LicenseUrl,
            Path = target
        };

        if (Directory.Exists(target))
        {
            if (!force)
            {
                _log.Verbose("The appropriate version of {PackageId} is already at {PackagePath}", packageId, target);
                fullPackage.BinaryPath = FindPackageBinaryPath(target);
                fullPackage.Icon = await FindPackageIconAsync(target);
                return fullPackage;
            }

            var existing = target;
            // From now on, GetStorageFolder returns this suffixed folder for this version, in
            // preference to the plain one.
            target = fullPackage.Path = MakeUniqueStorageFolder(feed.Id, packageId, fullPackage.Version);
            _log.Verbose("{PackageId} {Version} is already at {OldPackagePath}, installing to {PackagePath}", packageId, fullPackage.Version, existing, fullPackage.Path);
        }

        try
        {
            Directory.CreateDirectory(target);

            var nupkg = Path.Combine(target, fullPackage.PackageId + "." + fullPackage.Version + ".nupkg");
            await using (var file = File.Create(nupkg))
            {
                var download = await repo.GetContentAsync(package);
                await using (download)
                    await download.CopyToAsync(file);
            }

            LightweightPackageInstaller.Install(nupkg, target);

            fullPackage.BinaryPath = FindPackageBinaryPath(target);
            fullPackage.Icon = await FindPackageIconAsync(target);
            return fullPackage;
        }
        catch
        {
            // An existing install either returned early or was bypassed by a unique folder, so
            // only this attempt's folder is removed.
            Directory.Delete(target, true);
            throw;
        }
    }

    /// <summary>
    /// Returns null unless exactly one .nuspec sits directly in basePath. It also returns null when
    /// the metadata has no icon element. The value is a path inside the package, which
    /// TryGetEmbeddedIcon resolves.
    /// </summary>
    internal static async Task<string?> FindPackageIconAsync(string basePath, CancellationToken cancellationToken = default)
    {
        var nuSpecPaths = Directory.GetFiles(basePath, "*.nuspec");
        if (nuSpecPaths.Length != 1)
            return null;

        await using var nuSpecFile = File.OpenRead(nuSpecPaths.Single());
        var doc = await System.Xml.Linq.XDocument.LoadAsync(nuSpecFile, System.Xml.Linq.LoadOptions.None, cancellationToken);

        var namespaceManager = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());

        var ns = doc.Root?.GetDefaultNamespace();
        // The XPath prefix must be bound to the nuspec's own default namespace for the element
        // names to match.
        namespaceManager.AddNamespace("nuspec", ns?.NamespaceName ?? "http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd");

        var icon = doc.XPathSelectElement("nuspec:package/nuspec:metadata/nuspec:icon", namespaceManager);
        return icon?.Value;
    }

    IPackageRepository CreatePackageRepository(NuGetFeed feed)
    {
        _log.Debug("Connecting to {FeedId} at {FeedLocation}", feed.Id, feed.Location);

        if (feed.Location.StartsWith("http://", StringComparison.Ordinal) || feed.Location.StartsWith("https://", StringComparison.Ordinal))
        {
            // Credentials are attached only when a username and a stored password are both
            // present; the password is decrypted first.
            var creds = !string.IsNullOrEmpty(feed.Username) && feed.Password != null
                ? new System.Net.NetworkCredential(feed.Username, _encryption.Decrypt(feed.Password))
                : null;

            var nugetFeed = new Feed { Location = new Uri(feed.Location), Credentials = creds };

            if (feed.Location.TrimEnd('/').EndsWith("/v2", StringComparison.Ordinal))
                return new PackageRepositoryV2(nugetFeed);

            if (feed.Location.TrimEnd('/').EndsWith("/v3", StringComparison.Ordinal) ||
                feed.Location.EndsWith("/index.json", StringComparison.Ordinal))
                return new PackageRepositoryV3(nugetFeed);

            return new PackageRepositoryV2(nugetFeed);
        }

        if (Path.IsPathRooted(feed.Location))
            return new LocalPackageRepository(feed.Location);

        throw new SeqUserException(
            $"Couldn't determine the right NuGet client to use for `{feed.Location}`. The location must be an `http://` or `https://` URL, or an absolute path.");
    }

    /// <summary>
    /// A feed that reports no latest version counts as up to date.
    /// </summary>
    public async Task<PackageVersionStatus> TryGetUpdateAsync(NuGetFeed feed, string packageId, string installedVersion)
    {
        var current = SemanticVersion.Parse(installedVersion);

        var repo = CreatePackageRepository(feed);
        using var repoDisposable = repo as IDisposable;
        var latest = await repo.FindLatestVersionAsync(packageId);
        if (latest != null && latest > current)
            return PackageVersionStatus.UpdateAvailable(latest.ToString()!);

        return PackageVersionStatus.UpToDate();
    }

    string MakeUniqueStorageFolder(string feedId, string packageId, string version)
    {
        // The suffix is the ticks elapsed since a fixed local-time epoch, written in uppercase
        // hex, so each forced reinstall of one version gets a new name.
        return Path.Combine(_packagesPath, feedId, packageId, version + "_" + (DateTime.Now - new DateTime(2012, 1, 1)).Ticks.ToString("X8"));
    }

    /// <summary>
    /// Picks the version-prefixed suffixed folder with the lexically greatest name, else the plain
    /// version folder, which may not exist yet. Callers test the result with Directory.Exists.
    /// </summary>
    string GetStorageFolder(string feedId, string packageId, string version)
    {
        var packageDir = Path.Combine(_packagesPath, feedId, packageId);
        if (Directory.Exists(packageDir))
        {
            var pattern = version + "_";
            var existing = Directory.GetDirectories(packageDir)
                                    .Select(d => new { Path = d, Name = Path.GetFileName(d) })
                                    .Where(d => d.Name.StartsWith(pattern, StringComparison.Ordinal))
                                    .MaxBy(d => d.Name);

            if (existing != null)
                return existing.Path;
        }

        return Path.Combine(packageDir, version);
    }

    /// <summary>
    /// Example: when both lib/net8.0 and lib/netstandard2.0 exist, lib/net8.0 is returned; with no
    /// match at all, basePath is returned.
    /// </summary>
    static string FindPackageBinaryPath(string basePath)
    {
        var found = basePath;
        foreach (var prioritized in PrioritizedContentPaths)
        {
            var candidate = Path.Combine(basePath, prioritized);
            if (Directory.Exists(candidate))
            {
                found = candidate;
                break;
            }
        }

        return found;
    }

    /// <summary>
    /// Returns default (a null stream) unless the package declares a .png icon that resolves to an
    /// existing file inside its install folder. The package is installed first if needed.
    /// </summary>
    public async Task<(Stream Data, string ContentType)> TryGetEmbeddedIcon(NuGetFeed feed, Data.Apps.AppPackage package)
    {
        if (package.Icon == null || !package.Icon.EndsWith(".png", StringComparison.Ordinal))
            return default;

        var installedPackage = await GetOrInstallAsync(feed, package.PackageId, package.Version);

        var basePath = Path.GetFullPath(installedPackage.Path);
        var path = Path.GetFullPath(Path.Combine(basePath, package.Icon));
        var relative = Path.GetRelativePath(basePath, path);
        // Rejects icon paths that escape the install folder, such as "../other.png", and paths
        // that resolve to another root.
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
            return default;

        if (!File.Exists(path))
            return default;

        return (File.OpenRead(path), "image/png");
    }
}
