/*
 * Describes the package an app was installed from: the feed id, package id and version, plus
 * display metadata, with no validation on any of them. ToString joins PackageId and Version with a
 * space, so "A" and "2.0" give "A 2.0", and null parts become empty text.
 */
namespace Seq.Server.Data.Apps;

public class AppPackage
{
    [Obsolete("Persistence constructor")]
    public AppPackage() { }
    
    public AppPackage(string nuGetFeedId, string packageId, string packageVersion)
    {
        NuGetFeedId = nuGetFeedId;
        PackageId = packageId;
        Version = packageVersion;
    }

    public string? NuGetFeedId { get; set; }
    public string? PackageId { get; set; }
    public string? Version { get; set; }
    public string? Authors { get; set; }
    public string? Icon { get; set; }
    public Uri? IconUrl { get; set; }
    public Uri? LicenseUrl { get; set; }
    public bool UpdateAvailable { get; set; }

    public override string ToString() => PackageId + " " + Version;
}
