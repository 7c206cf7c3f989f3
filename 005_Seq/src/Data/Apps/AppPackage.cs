/*
 * Describes an app package by feed id, package id and version, plus display metadata and an update
 * flag. The constructor assigns without validation, and ToString joins id and version with a
 * space, so package "A" at "1.2.0" gives "A 1.2.0".
 */
using System;

namespace Seq.Data.Apps;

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
    public string Icon { get; set; }
    public Uri IconUrl { get; set; }
    public Uri LicenseUrl { get; set; }
    public bool UpdateAvailable { get; set; }

    public override string ToString()
    {
        return PackageId + " " + Version;
    }
}
