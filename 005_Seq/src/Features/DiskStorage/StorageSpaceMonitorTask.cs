/*
 * Periodic server task that passes each run to the injected StorageSpaceMonitorTaskState, which
 * keeps the failure count and flags between runs.
 */
using Seq.Tasks;

namespace Seq.Features.DiskStorage;

[ServerTask("Free Storage Space Monitor", 30 * 1000, false, false)]
class StorageSpaceMonitorTask : IServerTask
{
    readonly StorageSpaceMonitorTaskState _storageSpaceMonitorTaskState;

    public StorageSpaceMonitorTask(StorageSpaceMonitorTaskState storageSpaceMonitorTaskState)
    {
        _storageSpaceMonitorTaskState = storageSpaceMonitorTaskState;
    }

    public void Execute(CancellationToken cancel)
    {
        _storageSpaceMonitorTaskState.Update();
    }
}
