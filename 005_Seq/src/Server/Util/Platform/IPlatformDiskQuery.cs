namespace Seq.Server.Util.Platform
{
    public interface IPlatformDiskQuery
    {
        /// <summary>
        /// Gets the free space on the disk storing the specified path, in bytes.
        /// </summary>
        /// <param name="path">An absolute file system path.</param>
        long GetFreeSpaceBytes(string path);

        /// <summary>
        /// Space the directory at the given path takes up on disk.
        /// </summary>
        long GetDirectorySizeOnDisk(string path);
    }
}
