/*
 * Result of an install or lookup: identity, install folder, chosen binary folder, nuspec icon path
 * and feed metadata.
 */
using System;

namespace Seq.Features.Installation;

class InstalledPackage
{
    public required string PackageId { get; set; }
    public required string Version { get; set; }
    public string? Authors { get; set; }
    public Uri? IconUrl { get; set; }
    public Uri? LicenseUrl { get; set; }
    public required string Path { get; set; }
    public string? BinaryPath { get; set; }
    public string? Icon { get; set; }
}
