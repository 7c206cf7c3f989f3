using System.Diagnostics;
using System.Threading;

namespace Seq.Engine.Queries.Executor;

/// <summary>
/// Has all the read/write state required by a query as it iterates over input event ids.
/// </summary>
sealed class QueryExecutionState
{
    /// <summary>
    /// The stopwatch starts at construction, so elapsed time covers everything from creating the
    /// state to Complete.
    /// </summary>
    readonly CancellationToken _cancel;
    readonly Stopwatch _sw = Stopwatch.StartNew();

    public QueryExecutionState(CancellationToken cancel)
    {
        _cancel = cancel;
    }

    public CancellationToken Cancel => _cancel;

    /// <summary>
    /// Stops timing; calling it again returns the same elapsed time because the stopwatch is
    /// already stopped.
    /// </summary>
    public ExecutionStatistics Complete()
    {
        _sw.Stop();
        return new ExecutionStatistics(_sw.Elapsed);
    }
}
