/*
 * Reports free space on a drive and the space a directory tree occupies on disk. Free space comes
 * from the matching ready DriveInfo. Size on disk comes from kernel32: each file's compressed size
 * is rounded up to whole clusters, and the totals are summed recursively.
 */
using static Flare.Util.CodeLocation;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog;
using Flare.Diagnostics;

namespace Flare.Util.IO
{
    internal static class DiskUtil
    {
        [DllImport("kernel32.dll", SetLastError = true, PreserveSig = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint GetCompressedFileSizeW([In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
        [Out, MarshalAs(UnmanagedType.U4)] out uint lpFileSizeHigh);

        [DllImport("kernel32.dll", SetLastError = true, PreserveSig = true)]
        private static extern int GetDiskFreeSpaceW(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpRootPathName,
            out uint lpSectorsPerCluster,
            out uint lpBytesPerSector,
            out uint lpNumberOfFreeClusters,
            out uint lpTotalNumberOfClusters);

        public static long GetFreeSpaceBytes(string path)
        {
            // Normalizes a name by trimming backslashes and colons and lowercasing, so C:\ and c:
            // both become c.
            string GetDriveName(string name) => (name ?? "").Trim('\\', ':').ToLowerInvariant();
            var driveName = GetDriveName(Path.GetPathRoot(path));
            var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady &&
                GetDriveName(d.Name).Equals(driveName, StringComparison.OrdinalIgnoreCase));
            // If no ready drive matches, the error is logged and 0 is returned instead of an
            // exception.
            if(drive == null)
            {
                Log.Error("Could not locate drive {Drive} given path {Path}", driveName, path);
                return 0;
            }
            return drive.TotalFreeSpace;
        }

        public static long GetDirectorySizeOnDisk(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            // A missing directory counts as 0 bytes.
            if (dirInfo.Exists == false) return 0;
            var clusterSize = GetClusterSize(dirInfo);

            long DirSize(DirectoryInfo dir)
            {
                long size = 0;

                // Add file sizes.
                foreach (var file in dir.GetFiles())
                {
                    var actualSize = GetCompressedFileSizeW(file.FullName, out var high);
                    // The high 32 bits from the out parameter are joined with the low 32 bits from
                    // the return value.
                    var combinedSize = ((long)high << 32) | actualSize;
                    // Each file is rounded up to whole clusters. With 4096-byte clusters, 5000
                    // bytes becomes (5000 + 4095) / 4096 = 2 clusters, or 8192 bytes, and 0 bytes
                    // stays 0.
                    size += (combinedSize + clusterSize - 1) / clusterSize * clusterSize;
                }

                foreach (var childDir in dir.GetDirectories())
                {
                    size += DirSize(childDir);
                }

                return size;
            }

            return DirSize(dirInfo);
        }

        private static uint GetClusterSize(DirectoryInfo info)
        {
            // A zero return means the call failed. Win32Exception then takes the last error that
            // SetLastError made available.
            if (GetDiskFreeSpaceW(info.Root.FullName,
                out var sectPerClust, out var bytesPerSect, out var free1, out var free2) == 0)
                throw new Win32Exception();
            // The cluster size is sectors per cluster times bytes per sector; for example, 8 × 512
            // = 4096.
            return sectPerClust * bytesPerSect;
        }
    }
}
