/*
 * Stored document holding a version string, with a constant giving a fixed document id for it.
 */
using System;

namespace Seq.Server.Data.Documents.Updates
{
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

        public string Version { get; set; }
    }
}
