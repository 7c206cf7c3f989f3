/*
 * Finds free space on the volume holding a path by matching the path's root, stripped of
 * backslashes and colons and lowercased, against each ready drive's name; it logs an error and
 * returns 0 when no drive matches.
 */
using System;
using System.IO;
using Serilog;

namespace Seq.Storage.Util.IO
{
    static class DiskUtil
    {
        public static long GetFreeSpaceBytes(string path)
        {
            // For "C:\data" the root is "C:\", which becomes "c"; a relative path yields an empty
            // root.
            var rootPath = Path.GetPathRoot(path) ?? "";
            var rootDriveLetter = rootPath.Trim('\\', ':').ToLowerInvariant();

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady)
                    continue;

                var driveLetter = (drive.Name ?? "").Trim('\\', ':').ToLowerInvariant();
                if (string.Equals(driveLetter, rootDriveLetter, StringComparison.OrdinalIgnoreCase))
                    return drive.TotalFreeSpace;
            }

            Log.Error("Could not locate drive {Drive} given path {Path}", rootDriveLetter, path);
            return 0;
        }
    }
}
