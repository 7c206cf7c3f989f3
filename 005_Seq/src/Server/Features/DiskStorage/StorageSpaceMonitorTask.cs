/*
 * Each scheduled run calls Update on the injected state object, which holds everything that must
 * persist between runs.
 */
using System.Threading;
using Seq.Server.Tasks;

namespace Seq.Server.Features.DiskStorage;

[ServerTask("Free Storage Space Monitor", 30000)]
class StorageSpaceMonitorTask(StorageSpaceMonitorTaskState storageSpaceMonitorTaskState) : IServerTask
{
    public void Execute(CancellationToken cancel)
    {
        storageSpaceMonitorTaskState.Update();
    }
}
