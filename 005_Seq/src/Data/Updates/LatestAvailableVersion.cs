/*
 * A stored record of the latest available version, kept as a plain string under the fixed id
 * LatestAvailableVersionId.
 */
using Seq.Metastore;

namespace Seq.Data.Updates;

public class LatestAvailableVersion : Document
{
    public const string LatestAvailableVersionId = "latestavailableversion-single";

    [Obsolete("Persistence constructor")]
    public LatestAvailableVersion() { }

    public LatestAvailableVersion(string version)
    {
        Version = version;
    }

    public string Version { get; set; }
}
