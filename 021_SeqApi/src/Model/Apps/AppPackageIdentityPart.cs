/*
 * Holds three strings: a feed id, a package id and a version.
 */
namespace Seq.Api.Model.Apps {
    public class AppPackageIdentityPart {
        public string NuGetFeedId { get; set; }

        public string PackageId { get; set; }

        public string Version { get; set; }
    }
}
