/*
 * Adds a "Storage" section to diagnostic reports. It always records whether free-space checking is
 * enabled. When checking is enabled, it also records the on-disk size of the data file's
 * directory, the last tracked free bytes, and whether free space is below the limit.
 */
using System;
using System.IO;
using Seq.Diagnostics.Reports;
using Seq.Util.Platform;

namespace Seq.Server.Features.DiskStorage;

class StorageSpaceDiagnosticReporter(string dataFilePath, IPlatformDiskQuery disk, FreeStorageSpaceTracker tracker) : IDiagnosticReporter
{
    void IDiagnosticReporter.Report(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("Storage");

        var status = tracker.Read();
        section.WriteData("Allow Free Space Checking", status.IsCheckingEnabled);
        
        if (!status.IsCheckingEnabled)
            return;
        
        try
        {
            long bytes = disk.GetDirectorySizeOnDisk(Path.GetDirectoryName(dataFilePath)!);
            section.WriteData("Stream Data (bytes)", bytes);
        }
        catch (Exception x)
        {
            // If the size query fails, the exception is written in place of the value so that the
            // rest of the section still appears.
            section.WriteData("Stream Data", x);
        }
        
        section.WriteData("Space Remaining (bytes)", status.FreeSpaceRemainingBytes);
        
        section.WriteData("Below Limit", status.IsFreeSpaceExhausted);
    }

    int IDiagnosticReporter.Order => 0x10;        
}
