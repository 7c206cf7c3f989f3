/*
 * Runs as a server task that sends one native stored-procedure query to the event store each time
 * it executes.
 */
using System.Threading;
using Seq.Engine.Events;
using Seq.Engine.Queries.Native;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Storage;

[ServerTask("Cancel pending queries that have timed out", 1_000, false, false)]
sealed class CancelPendingQueriesTask(IEventStore rawStorage) : IServerTask
{
    public void Execute(CancellationToken cancel)
    {
        var execBuilder = new NativeQueryExecBuilder("sp_gc_job_pile");
        // The builder's string form becomes the query text, and the task's cancellation token is
        // passed through unchanged.
        rawStorage.Execute(execBuilder.ToString(), cancel);
    }
}
