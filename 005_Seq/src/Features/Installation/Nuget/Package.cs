/*
 * Feed-side description of one package version, filled in by repositories and read by
 * AppPackageStore when installing.
 */
using Seq.Util.SemVer;

namespace Seq.Features.Installation.Nuget;

public class Package
{
    public SemanticVersion? Version { get; set; }
    public String? Id { get; set; }
    public IEnumerable<string>? Authors { get; set; }
    public Uri? IconUrl { get; set; }
    public Uri? LicenseUrl { get; set; }
    public Uri? ContentUrl { get; set; }
}
