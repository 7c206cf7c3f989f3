/*
 * Serves packages from a folder of .nupkg files. A version is looked up first at the top level by
 * exact file name, then anywhere below it, ignoring case. The latest version is found by parsing
 * versions out of file names. Results come back as completed tasks whose content URL is the file
 * path, which GetContentAsync opens.
 */
using Seq.Util.SemVer;

namespace Seq.Features.Installation.Nuget;

public class LocalPackageRepository : IPackageRepository
{
    readonly string _basePath;

    public LocalPackageRepository(string basePath)
    {
        _basePath = basePath;
    }

    /// <summary>
    /// Throws, rather than returning null, when no matching file exists.
    /// </summary>
    public Task<Package?> FindPackageAsync(String packageId, SemanticVersion version)
    {
        if (version == null) throw new ArgumentNullException(nameof(version));
        if (string.IsNullOrWhiteSpace(packageId)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

        var fileName = $"{packageId}.{version}.nupkg";
        var exactPath = Path.Combine(_basePath, fileName);
        string contentUrl;

        if (File.Exists(exactPath))
        {
            return ReadPackage(packageId, version, exactPath);
        }
        contentUrl = FindPackagePaths(_basePath, packageId, version).FirstOrDefault()
                     ?? throw new Exception($"A file called `{packageId}.{version}.nupkg` couldn't be found in the feed directory `{_basePath}`.");

        return ReadPackage(packageId, version, contentUrl);
    }

    static Task<Package?> ReadPackage(string packageId, SemanticVersion version, string contentUrl)
    {
        var package = new Package
        {
            Id = packageId,
            Version = version,
            ContentUrl = new Uri(contentUrl)
        };

        return Task.FromResult<Package?>(package);
    }

    public Task<SemanticVersion?> FindLatestVersionAsync(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

        // The version text is whatever follows the id and its dot: "Seq.App.X.1.2.0.nupkg" with id
        // "Seq.App.X" gives "1.2.0". Files whose remainder doesn't parse, such as ones for a
        // longer id sharing the prefix, are dropped. If nothing remains, it throws.
        var latestVersion = FindPackagePaths(_basePath, packageId)
            .Select(path =>
            {
                var fileName = Path.GetFileNameWithoutExtension(path);
                var versionString = fileName![(packageId.Length + 1)..];
                return SemanticVersion.TryParse(versionString, out var version) ? version : null;
            })
            .Where(version => version != null)
            .OrderByDescending(version => version)
            .FirstOrDefault() ?? throw new Exception($"No versions of `{packageId}` could be found in the feed directory `{_basePath}`.");

        return Task.FromResult<SemanticVersion?>(latestVersion);
    }

    public Task<Stream?> GetContentAsync(Package package)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        // The URL was built from a file path, so its local path is unescaped back to the file
        // name.
        var path = Uri.UnescapeDataString(package.ContentUrl!.LocalPath);
        return Task.FromResult<Stream?>(File.OpenRead(path));
    }

    /// <summary>
    /// With a version, this matches the exact file name ignoring case; without one, it matches any
    /// .nupkg whose name starts with the id. Both cases search all subdirectories.
    /// </summary>
    static IEnumerable<string> FindPackagePaths(string basePath, string packageId, SemanticVersion? version = null)
    {
        return Directory
            .GetFiles(basePath, "*", SearchOption.AllDirectories)
            .Where(path =>
            {
                var fileName = Path.GetFileName(path);
                return version != null
                    ? string.Equals(fileName, $"{packageId}.{version}.nupkg", StringComparison.InvariantCultureIgnoreCase)
                    : fileName.StartsWith(packageId, StringComparison.InvariantCultureIgnoreCase) && fileName.EndsWith(".nupkg", StringComparison.Ordinal);
            });
    }
}
