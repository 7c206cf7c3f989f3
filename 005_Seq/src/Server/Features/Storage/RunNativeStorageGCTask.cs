/*
 * Server task that runs the native storage engine's garbage-collection procedure by executing it
 * through the raw event store, passing on the task's cancellation token.
 */
using System.Threading;
using Seq.Engine.Events;
using Seq.Engine.Queries.Native;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Storage;

[ServerTask("Run garbage collection on native storage objects", 1000)]
sealed class RunNativeStorageGCTask : IServerTask
{
    readonly IEventStore _rawStorage;

    public RunNativeStorageGCTask(IEventStore rawStorage)
    {
        _rawStorage = rawStorage;
    }

    public void Execute(CancellationToken cancel)
    {
        // The exec builder produces the native call text for the named procedure. It takes no
        // arguments.
        var query = new NativeQueryExecBuilder("sp_run_gc");
        _rawStorage.Execute(query.ToString(), cancellationToken:cancel);
    }
}
