/*
 * Reports free disk space and a directory's size on disk for a path, both in bytes.
 */
namespace Seq.Util.Platform;

public interface IPlatformDiskQuery
{
    long GetFreeSpaceBytes(string path);
    long GetDirectorySizeOnDisk(string path);
}
