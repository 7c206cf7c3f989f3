using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Seq.Server.Util;

namespace Seq.Server.Features.Installation.NuGet
{
    /// <summary>
    /// This class implements a <see cref="IPackageRepository"/> reading packages from a local directory.
    /// </summary>
    public class LocalPackageRepository : IPackageRepository
    {
        readonly string _basePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalPackageRepository"/> class.
        /// </summary>
        /// <param name="basePath">The source.</param>
        public LocalPackageRepository(string basePath)
        {
            _basePath = basePath;
        }

        /// <summary>
        /// Returns the information on a specific version of the package.
        /// </summary>
        public Task<Package> FindPackageAsync(string packageId, SemVersion version)
        {
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            if (string.IsNullOrWhiteSpace(packageId))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

            // The expected name is id, dot, version string, then ".nupkg".
            var fileName = $"{packageId}.{version}.nupkg";

            // Filename matching is fastest, so short-circuit early
            var fullPath = Path.Combine(_basePath, fileName);
            // Only the top folder is checked here; whether case matters depends on the file
            // system.
            if (File.Exists(fullPath))
                return ReadPackage(packageId, version, fullPath);

            // It's also possible someone was uploading an install with a different kind of case!
            var path = FindPackagePaths(_basePath, packageId, version).FirstOrDefault();
            if (path == null)
                throw new Exception($"A file called `{packageId}.{version}.nupkg` couldn't be found in the feed directory `{_basePath}`.");

            return ReadPackage(packageId, version, path);
        }

        static Task<Package> ReadPackage(string packageId, SemVersion version, string contentUrl)
        {
            return Task.FromResult(new Package
            {
                Id = packageId,
                Version = version,
                ContentUrl = new Uri(contentUrl)
            });
        }

        /// <summary>
        /// Returns the latest version of the given package.
        /// </summary>
        public Task<SemVersion> FindLatestVersionAsync(string packageId)
        {
            if (string.IsNullOrWhiteSpace(packageId))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

            // The prefix match also picks up other packages whose ids start with this one; their
            // versions fail to parse and are dropped below.
            var paths = FindPackagePaths(_basePath, packageId);

            var versions = paths
                .Select(path =>
                {
                    SemVersion semver;
                    // Strips the id and its dot: "Foo.1.2.3" with id "Foo" leaves "1.2.3".
                    if (!SemVersion.TryParse(Path.GetFileNameWithoutExtension(path).Substring(packageId.Length + 1), out semver, false))
                        return null;

                    return semver;
                })
                .Where(v => v != null)
                .OrderByDescending(v => v);

            var version = versions.FirstOrDefault();
            if (version == null)
                throw new Exception($"No versions of `{packageId}` could be found in the feed directory `{_basePath}`.");
            
            return Task.FromResult(version);
        }

        /// <summary>
        /// Returns a read <see cref="Stream"/> of the package.
        /// </summary>
        /// <param name="package">The <see cref="Package"/> to download.</param>
        /// <returns>A read <see cref="Stream"/> of the package.</returns>
        public Task<Stream> GetContentAsync(Package package)
        {
            if (package == null)
                throw new ArgumentNullException(nameof(package));

            // ContentUrl was built from a local file path; LocalPath is unescaped to recover it.
            var fullPath = Uri.UnescapeDataString(package.ContentUrl.LocalPath);
            
            return Task.FromResult((Stream)File.OpenRead(fullPath));
        }

        static IEnumerable<string> FindPackagePaths(string basePath, string packageId, SemVersion version = null)
        {
            // GetFiles lists the whole tree on every call.
            return Directory
                .GetFiles(basePath, "*", SearchOption.AllDirectories)
                .Where(path =>
                {
                    var fileName = Path.GetFileName(path);

                    if (version != null)
                    {
                        // We can easily shortcut for known versions
                        return string.Equals(fileName, $"{packageId}.{version}.nupkg", StringComparison.InvariantCultureIgnoreCase);
                    }

                    return fileName.StartsWith(packageId, StringComparison.InvariantCultureIgnoreCase)
                           && fileName.EndsWith(".nupkg");
                });
        }
    }
}
