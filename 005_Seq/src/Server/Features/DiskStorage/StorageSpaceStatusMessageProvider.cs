/*
 * Turns the shared tracker's state into a system status message: nothing when checking is
 * disabled, an error when free space is exhausted, and a warning when free space is below twice
 * the configured minimum. Otherwise there is no message.
 */
using Seq.Diagnostics.Status;
using Seq.Server.Features.Settings;
using Serilog.Events;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Server.Features.DiskStorage;

class StorageSpaceStatusMessageProvider(IGetCurrentConfiguration currentConfig, FreeStorageSpaceTracker tracker) : ISystemStatusMessageProvider
{
    string ISystemStatusMessageProvider.Name => "Disk storage";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        var status = tracker.Read();

        if (!status.IsCheckingEnabled)
        {
            systemStatusMessage = null;
            return false;
        }

        if (status.IsFreeSpaceExhausted)
        {
            systemStatusMessage = new SystemStatusMessage(LogEventLevel.Error, "The disk holding Seq event storage has insufficient space; arriving events will be dropped.");
            return true;
        }
    
        // If no figure is tracked, free is null and the lifted comparison below is false, so no
        // warning is raised.
        var free = (ulong?)status.FreeSpaceRemainingBytes;
        var minimumFreeStorageSpace = currentConfig.Current.MinimumFreeStorageSpace * 2;

        // With a minimum of 10 GB, 15 GB free falls under the 20 GB warning line and produces the
        // warning.
        if (free < minimumFreeStorageSpace)
        {
            systemStatusMessage = new SystemStatusMessage(LogEventLevel.Warning, "The disk holding Seq event storage is approaching the minimum free storage space. Increase free disk space to prevent arriving events being dropped.");
            return true;
        }

        systemStatusMessage = null;
        return false;
    }
}
