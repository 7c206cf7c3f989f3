/*
 * Adds a Storage section to a diagnostic report from a single snapshot of the free-space tracker.
 * When checking is disabled, only that flag is written. Otherwise the section also holds the size
 * of the data file's directory, the remaining free space and whether it is below the limit.
 */
using Seq.Diagnostics.Reports;
using Seq.Util.Platform;
using System.IO;

namespace Seq.Features.DiskStorage;

class StorageSpaceDiagnosticReporter : IDiagnosticReporter
{
    readonly string _dataFilePath;
    readonly IPlatformDiskQuery _disk;
    readonly FreeStorageSpaceTracker _tracker;

    public StorageSpaceDiagnosticReporter(string dataFilePath, IPlatformDiskQuery disk, FreeStorageSpaceTracker tracker)
    {
        _dataFilePath = dataFilePath;
        _disk = disk;
        _tracker = tracker;
    }

    void IDiagnosticReporter.Report(DiagnosticReport report)
    {
        using var storage = report.BeginDataSection("Storage");
        
        var dfs = _tracker.Read();
        storage.WriteData("Allow Free Space Checking", dfs.IsCheckingEnabled);
        if (!dfs.IsCheckingEnabled)
            return; // No data to report.
        
        try
        {
            var dirSize = _disk.GetDirectorySizeOnDisk(Path.GetDirectoryName(_dataFilePath)!);
            storage.WriteData("Stream Data (bytes)", dirSize);
        }
        catch (Exception ex)
        {
            storage.WriteData("Stream Data", ex);
        }

        storage.WriteData("Space Remaining (bytes)", dfs.FreeSpaceRemainingBytes!);
        storage.WriteData("Below Limit", dfs.IsFreeSpaceExhausted);
    }

    int IDiagnosticReporter.Order => 16;
}
