/*
 * Upgrades on-disk event storage in one of two ways. When the legacy single data file exists, it
 * checks free space and streams every event out through LegacyEventStoreExtent into extents of an
 * ExtentMap, reporting progress through setStatusMessage. It then deletes the old file and its edb
 * companions. Otherwise, if the extents directory exists, it renames extent folders whose names
 * ExtentStorage parses as a broken range to the name it formats for that range.
 */
using System;
using System.IO;
using System.Linq;
using Seq.Storage.Util.Linq;
using Serilog;

namespace Seq.Storage.Legacy
{
    public class LegacyDataFileMover
    {
        public static void MoveIfPresent(string legacyDataPath, string extentsPath, Action<string> setStatusMessage)
        {
            if (legacyDataPath == null) throw new ArgumentNullException("legacyDataPath");
            if (extentsPath == null) throw new ArgumentNullException("extentsPath");
            if (File.Exists(legacyDataPath))
            {
                Log.Information("This Seq instance has a single data file; this will be split across smaller files for better manageablilty");
                setStatusMessage("Moving data to sharded storage...");

                // The copy needs the legacy file's size plus a tenth, using integer division, so a
                // 1,000,000-byte file needs 1,100,000 bytes free. Single throws unless exactly one
                // ready drive's name equals the path root, ignoring case.
                long requiredBuffer = new FileInfo(legacyDataPath).Length;
                var drive = Path.GetPathRoot(legacyDataPath);
                var driveInfo = DriveInfo.GetDrives().Where(d => d.IsReady).Single(d => d.Name.Equals(drive, StringComparison.OrdinalIgnoreCase));
                long neededSpace = requiredBuffer + (requiredBuffer / 10);
                if (driveInfo.AvailableFreeSpace < neededSpace)
                    throw new SeqException(string.Format("The upgrade process temporarily requires {0} bytes of free space on {1} but only {2} are available; no data has been moved", neededSpace, drive, driveInfo.AvailableFreeSpace));
                
                Log.Information("Moving {LegacyDataFilePath} to the new extent map... (please wait)", legacyDataPath);

                using (var seqDb = new Isam.SeqDB(legacyDataPath, "Seq", false))
                using (var extentMap = new Events.Extents.ExtentMap(extentsPath))
                {
                    long eventsMoved = 0;

                    using (var dbSession = seqDb.BeginSession(null, "legacy file read"))
                    using (var legacyReader = new LegacyEventStoreExtent(dbSession))
                    {
                        // A default StorageRange reads every event. Each Batch(512) group is split
                        // by the extent map, and each part is written through its own extent
                        // session and EventStoreExtent before its count is added.
                        foreach (var group in legacyReader.Get(new Events.StorageRange()).Batch(512))
                        {
                            foreach (var extentByHour in extentMap.Partition(group))
                            {
                                using (
                                    var extentSession = extentByHour.Extent.BeginSession("legacy event import"))
                                using (var eventStore = new Isam.EventStoreExtent(extentSession))
                                    eventStore.Add(extentByHour.Events);

                                eventsMoved += extentByHour.Events.LongLength;
                            }

                            setStatusMessage(string.Format("Moving events to sharded storage ({0} moved)...", eventsMoved));
                        }
                    }

                    Log.Information("{EventCount} events moved", eventsMoved);
                }

                // Deletion comes only after both database using blocks have closed the legacy
                // file. If any step above throws, the method exits first and the legacy file stays
                // in place.
                Log.Information("Removing old data files...");

                File.Delete(legacyDataPath);
                // This also removes every file in the same directory whose name starts with edb.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(legacyDataPath)).Where(f => Path.GetFileName(f).StartsWith("edb")))
                    File.Delete(file);
                
                Log.Information("Data file move complete");
            }
            else if (Directory.Exists(extentsPath))
            {
                // Directory.Move throws if a folder with the new name already exists.
                foreach (var extentFolder in Directory.GetDirectories(extentsPath))
                {
                    var folderName = Path.GetFileName(extentFolder);
                    Events.Extents.ExtentRange oldExtentRange;
                    if (Events.Extents.ExtentStorage.TryParseBrokenExtentRange(folderName, out oldExtentRange))
                    {
                        var newFolderName = Events.Extents.ExtentStorage.Format(oldExtentRange);
                        Log.Information("Found extent folder {0} with incorrect date range, moving to {1}", folderName, newFolderName);
                        Directory.Move(extentFolder, Path.Combine(extentsPath, newFolderName));
                    }
                }
            }
        }
    }
}
