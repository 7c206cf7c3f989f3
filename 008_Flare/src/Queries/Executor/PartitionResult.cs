/*
 * Pairs a partition's time bounds with the task that computes its result. WaitForResult blocks
 * until the result is ready. Clear replaces the task with one that has already completed with
 * default(T). ObserveExceptions attaches a logging continuation so that faults are observed.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Flare.Time;
using Serilog;

namespace Flare.Queries.Executor
{
    internal struct PartitionResult<T>
    {
        public DateTimeRangeBounds PartitionBounds { get; }
        private Task<T> Task { get; set; }

        public PartitionResult(DateTimeRangeBounds partitionBounds, Task<T> task)
        {
            PartitionBounds = partitionBounds;
            Task = task;
        }

        public T WaitForResult()
        {
            try
            {
                return Task.GetAwaiter().GetResult();
            }
            catch (AggregateException ex) when (ex.InnerException != null && ex.InnerExceptions.Count == 1)
            {
                // Rethrows the single inner exception with its original stack trace instead of the
                // wrapper; the throw after it is never reached and only ends the block.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public void Clear()
        {
            Task = System.Threading.Tasks.Task.FromResult<T>(default);
        }

        public void ObserveExceptions()
        {
            Task?.ContinueWith(t => Log.Debug(t.Exception, "Parallel query execution task faulted"), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
