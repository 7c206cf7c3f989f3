/*
 * Document that holds a version string. LatestAvailableVersionId supplies a fixed id, so callers
 * can keep one such document under a known key.
 */
using System;

namespace Seq.Server.Data.Updates;

public class LatestAvailableVersion : Document
{
    public const string LatestAvailableVersionId = "latestavailableversion-single";
    
    [Obsolete("Persistence constructor")]
    public LatestAvailableVersion()
    {
    }

    public LatestAvailableVersion(string version)
    {
        Version = version;
    }
    
    public string? Version { get; set; }
}
