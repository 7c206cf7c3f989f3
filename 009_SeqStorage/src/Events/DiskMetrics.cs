/*
 * Carries the free disk space that EventStore reports for its extents directory.
 */
namespace Seq.Storage.Events
{
    public class DiskMetrics
    {
        public long SpaceRemainingBytes { get; set; }
    }
}
