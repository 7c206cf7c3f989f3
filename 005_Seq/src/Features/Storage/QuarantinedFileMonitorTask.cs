/*
 * Runs as a server task whose every execution calls Update on the injected QuarantinedFileTracker,
 * without passing on the cancellation token.
 */
using System.Threading;
using Seq.Tasks;

namespace Seq.Features.Storage;

[ServerTask("Scan for quarantined files", 3600000, false, false)]
sealed class QuarantinedFileMonitorTask : IServerTask
{
    readonly QuarantinedFileTracker _tracker;

    public QuarantinedFileMonitorTask(QuarantinedFileTracker tracker)
    {
        _tracker = tracker;
    }

    public void Execute(CancellationToken cancel)
    {
        _tracker.Update();
    }
}
