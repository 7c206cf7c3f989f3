using Flare.Platform.Windows;

namespace Flare.Platform
{
    /// <summary>
    /// Forwards both queries unchanged to the DiskQuery helpers.
    /// </summary>
    public class SystemDiskQuery: IPlatformDiskQuery
    {
        public long GetFreeSpaceBytes(string path) => DiskQuery.GetFreeSpaceBytes(path);

        public long GetDirectorySizeOnDisk(string path) => DiskQuery.GetDirectorySizeOnDisk(path);
    }
}
