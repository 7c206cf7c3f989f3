/*
 * Carries the elapsed time measured for one query execution.
 */
using System;

namespace Seq.Engine.Queries.Executor;

public class ExecutionStatistics
{
    public ExecutionStatistics(TimeSpan elapsed)
    {
        Elapsed = elapsed;
    }

    public TimeSpan Elapsed { get; }
}
