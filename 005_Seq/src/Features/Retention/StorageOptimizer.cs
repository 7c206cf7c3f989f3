using System;
using System.Diagnostics;
using System.Threading;
using Seq.Diagnostics.Status;
using Seq.Engine.Queries;
using Seq.Features.Indexing;
using Serilog;
using Serilog.Events;
using SerilogTracing;

namespace Seq.Features.Retention;

class StorageOptimizer
{
    readonly ILogger _log = Log.Logger.ForContext<StorageOptimizer>();
    readonly IDataStore _dataStore;
    readonly StorageOptimizationStatus _statusProvider;
    readonly EventStoreIndexer _indexer;

    public StorageOptimizer(IDataStore dataStore, StorageOptimizationStatus statusProvider, EventStoreIndexer indexer)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
        _indexer = indexer ?? throw new ArgumentNullException(nameof(indexer));
    }

    /// <summary>
    /// Declares the wanted indexes, then writes index sets and coalesces spans one at a time until
    /// the budget is spent, cancellation is requested, or WriteNextIndexSet and CoalesceNext report
    /// nothing left. The budget is checked before each call, so the last one may run past it.
    /// </summary>
    public void Optimize(TimeSpan allocatedIndexingTime, CancellationToken cancel)
    {
        using var act = _log.StartActivity("Optimize storage");
        try
        {
            var sw = Stopwatch.StartNew();
            _indexer.SynchronizeIndexes(cancel);

            var indexSets = 0;
            while (sw.Elapsed < allocatedIndexingTime && !cancel.IsCancellationRequested && _dataStore.WriteNextIndexSet(cancel))
                ++indexSets;

            var spans = 0;
            while (sw.Elapsed < allocatedIndexingTime && !cancel.IsCancellationRequested)
            {
                if (!_dataStore.CoalesceNext(cancel))
                    break;

                ++spans;
            }

            act.AddProperty("IndexSetCount", indexSets);
            act.AddProperty("SpanCount", spans);
            _log.Information("Wrote {IndexSetCount} index sets and coalesced {SpanCount} stable spans in {Elapsed:0.000} ms", indexSets, spans, sw.ElapsedMilliseconds);
            // Reset even when the loop ended early through cancellation or the budget.
            _statusProvider.Reset();
        }
        catch (Exception ex)
        {
            act.Complete(LogEventLevel.Error, ex);
            _statusProvider.SetSystemStatusMessage(new SystemStatusMessage(LogEventLevel.Error, "The storage optimization attempt failed. Storage optimization may be temporarily disrupted if manual event deletion is requested."));
        }
    }
}
