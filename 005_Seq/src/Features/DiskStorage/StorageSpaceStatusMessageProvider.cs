/*
 * Turns the tracker's latest reading into a status message. It gives nothing when checking is
 * disabled, an error when space is exhausted, and a warning when free space is under twice the
 * configured minimum.
 */
using Seq.Diagnostics.Status;
using Serilog.Events;
using Seq.Features.Settings;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Features.DiskStorage;

class StorageSpaceStatusMessageProvider : ISystemStatusMessageProvider
{
    readonly IGetCurrentConfiguration _currentConfig;
    readonly FreeStorageSpaceTracker _tracker;

    public StorageSpaceStatusMessageProvider(IGetCurrentConfiguration currentConfig, FreeStorageSpaceTracker tracker)
    {
        _currentConfig = currentConfig;
        _tracker = tracker;
    }

    string ISystemStatusMessageProvider.Name => "Disk storage";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        var space = _tracker.Read();
        if (!space.IsCheckingEnabled)
        {
            systemStatusMessage = null;
            return false;
        }

        if (space.IsFreeSpaceExhausted)
        {
            systemStatusMessage = new SystemStatusMessage(
                LogEventLevel.Error,
                "The disk holding Seq event storage has insufficient space; arriving events will be dropped.");

            return true;
        }
        
        // For example, with a 1 GiB minimum, 1.5 GiB free is below the 2 GiB mark and produces a
        // warning. A null reading makes the lifted comparison false, so no message is shown.
        var availableBytes = (ulong?) space.FreeSpaceRemainingBytes;
        var recommendedMinimumAvailableBytes = _currentConfig.Current.MinimumFreeStorageSpace * 2;
        if (availableBytes < recommendedMinimumAvailableBytes)
        {
            systemStatusMessage = new SystemStatusMessage(
                LogEventLevel.Warning,
                "The disk holding Seq event storage is approaching the minimum free storage space. Increase free disk space to prevent arriving events being dropped.");
            return true;
        }
        
        systemStatusMessage = null;
        return false;
    }
}
