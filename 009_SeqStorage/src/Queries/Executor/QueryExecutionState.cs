/*
 * Per-query shared state: cancellation token, retrieval statistics, a stopwatch started at
 * construction, the query's fixed "now" time, and a count of working rows against a limit derived
 * from physical memory. Complete stops the stopwatch and packages the counts and elapsed time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Seq.Storage.Events;
using Seq.Performance;

namespace Seq.Storage.Queries.Executor
{
    sealed class QueryExecutionState
    {
        const long AssumedRamSize = 4*1024L*1024L*1024L; // 4 GB of RAM
        /// <summary>
        /// Computed once per process. When the memory size isn't available, 4 GB is assumed:
        /// 4294967296 × 1024 / 12 / 256 gives a limit of 1431655765 rows.
        /// </summary>
        static readonly ulong WorkingRowLimit = unchecked(((ulong)(MemoryMonitor.GetTotalPhysicalMemory() ?? AssumedRamSize) * 1024) / 12 / 256);
        
        readonly CancellationToken _cancel;
        readonly RetrievalStatistics _stats = new RetrievalStatistics();
        readonly Stopwatch _sw = Stopwatch.StartNew();
        readonly DateTime _now;
        
        ulong _count;

        public QueryExecutionState(CancellationToken cancel, DateTime now)
        {
            _cancel = cancel;
            _now = now;
        }

        public void AddWorkingRow()
        {
            // Calls succeed until the count reaches the limit; the next call throws, and the count
            // is never reset.
            if (_count == WorkingRowLimit)
                throw new SeqQueryExecutionException($"The query needs more than the internal working row limit ({WorkingRowLimit}) to complete; use a shorter date range or coarser time slices to reduce working set requirements.");

            ++_count;
        }

        public PeriodicCancellationCheck CreatePeriodicCancellationCheck()
        {
            // Each call returns a fresh check with its own counter, polling once every 1000 calls.
            return new PeriodicCancellationCheck(_cancel, 1000);
        }

        public RetrievalStatistics Statistics => _stats;

        public ExecutionStatistics Complete()
        {
            _sw.Stop();
            return new ExecutionStatistics(_stats.ScannedEventCount, _stats.MatchingEventCount, _stats.UncachedSegmentsScanned, _sw.Elapsed);
        }

        public DateTime Now => _now;
    }
}
