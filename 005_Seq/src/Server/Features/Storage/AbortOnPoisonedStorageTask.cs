/*
 * Server task that asks the storage engine whether it has marked itself as poisoned, and ends the
 * process if it has. The check is a native query against the engine's own status source, filtered
 * on the poisoned condition.
 */
using System.Linq;
using System.Threading;
using Seq.Engine.Events;
using Seq.Engine.Queries.Native;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Storage;

[ServerTask("Check the status of the underlying storage engine", 10000)]
sealed class AbortOnPoisonedStorageTask : IServerTask
{
    readonly IEventStore _rawStorage;

    public AbortOnPoisonedStorageTask(IEventStore rawStorage)
    {
        _rawStorage = rawStorage;
    }

    public void Execute(CancellationToken cancel)
    {
        var poisonQuery = new NativeQuerySelectBuilder();
        poisonQuery.From.Add("sys_self");
        poisonQuery.WhereConditions.Add("is_poisoned");

        // The query takes no parameters. Any returned row at all counts as poisoned.
        var results = _rawStorage.Query(poisonQuery.ToString(), [], cancel);
        var isPoisoned = results.Any();
        if (isPoisoned)
        {
            // Termination is immediate, and nothing after this call in the task is expected to
            // run.
            Program.Terminate(null, "The storage engine has been poisoned");
        }
    }
}
