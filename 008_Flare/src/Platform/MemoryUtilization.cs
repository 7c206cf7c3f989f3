/*
 * Holds total and available memory; either figure may be null.
 */
namespace Flare.Platform
{
    public struct MemoryUtilization
    {
        public long? TotalBytes;
        public long? AvailableBytes;
    }
}
