/*
 * Describes a packaged app by feed id, package id and version, plus display details and an update
 * flag. The constructor fills only the three identifying values; the rest stay null or false until
 * set.
 */
using System;

namespace Seq.Server.Data.Documents.Apps
{
    public class AppPackage
    {
        [Obsolete("Persistence constructor")]
        public AppPackage()
        {
        }

        public AppPackage(string nuGetFeedId, string packageId, string packageVersion)
        {
            NuGetFeedId = nuGetFeedId;
            PackageId = packageId;
            Version = packageVersion;
        }

        public string NuGetFeedId { get; set; }

        public string PackageId { get; set; }

        public string Version { get; set; }

        public string Authors { get; set; }

        public Uri IconUrl { get; set; }

        public Uri LicenseUrl { get; set; }

        public bool UpdateAvailable { get; set; }

        public override string ToString()
        {
            // Joins id and version with a space: PackageId "Example.App" and Version "1.0.0" give
            // "Example.App 1.0.0".
            return $"{PackageId} {Version}";
        }
    }
}
