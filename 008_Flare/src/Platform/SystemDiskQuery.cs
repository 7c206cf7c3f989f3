using Flare.Util.IO;

namespace Flare.Platform
{
    /// <summary>
    /// Forwards both queries unchanged to the DiskUtil helpers.
    /// </summary>
    public class SystemDiskQuery: IPlatformDiskQuery
    {
        public long GetFreeSpaceBytes(string path) => DiskUtil.GetFreeSpaceBytes(path);

        public long GetDirectorySizeOnDisk(string path) => DiskUtil.GetDirectorySizeOnDisk(path);
    }
}
