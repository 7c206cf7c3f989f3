/*
 * Holds total and available memory byte counts, either of which may be absent.
 */
namespace Seq.Server.Util.Platform
{
    public struct MemoryUtilization
    {
        public long? TotalBytes;
        public long? AvailableBytes;
    }
}
