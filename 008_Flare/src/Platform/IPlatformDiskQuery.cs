/*
 * Declares two disk queries: free space and a directory's on-disk size, both as longs.
 */
namespace Flare.Platform
{
    public interface IPlatformDiskQuery
    {
        long GetFreeSpaceBytes(string path);
        long GetDirectorySizeOnDisk(string path);
    }
}
