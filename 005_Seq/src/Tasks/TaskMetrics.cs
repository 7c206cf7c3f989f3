/*
 * Declares one duration histogram for server task runs. It is created from a meter scoped to this
 * class and tagged per run by TaskAttributes, which carries the task name and, for failed runs, an
 * error type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;

namespace Seq.Tasks;

[MetricsScope("Seq.Task", "Metrics produced by Seq's server tasks.")]
public static class TaskMetrics
{
    static readonly ScopeMeter _meter = new(typeof(TaskMetrics));

    [MetricInstrument("seq.task.duration", Unit = "s")]
    [Description("The time spent running each server task. Failed runs carry the exception type in `error.type`, which is `System.OperationCanceledException` for runs interrupted by shutdown.")]
    public static Histogram<TaskAttributes> TaskDuration { get; } = _meter.CreateHistogram<TaskAttributes>("TaskDuration");

    public readonly record struct TaskAttributes(string TaskName, string? ErrorType) :
        IErrorMetricAttributes<TaskAttributes>
    {
        public static IReadOnlyList<string> Keys { get; } = ["seq.task.name", "error.type"];

        /// <summary>
        /// Returns a copy with the error type set and leaves the original value unchanged.
        /// </summary>
        public TaskAttributes WithErrorType(string errorType)
        {
            return this with { ErrorType = errorType };
        }

        public IEnumerable<KeyValuePair<string, object?>> GetAttributes()
        {
            // Successful runs have no error type, so they emit only the task name and no null
            // error.type entry.
            if (ErrorType != null)
                return
                [
                    new KeyValuePair<string, object?>("seq.task.name", TaskName),
                    new KeyValuePair<string, object?>("error.type", ErrorType)
                ];

            return [new KeyValuePair<string, object?>("seq.task.name", TaskName)];
        }
    }
}
