using System;
using System.Diagnostics;
using System.Threading;
using Seq.Diagnostics.Status;
using Seq.Engine.Queries;
using Serilog;
using Serilog.Events;
using SerilogTracing;

namespace Seq.Features.Retention;

class StorageOptimizer
{
    readonly ILogger _log = Log.Logger.ForContext<StorageOptimizer>();
    readonly IDataStore _dataStore;
    readonly StorageOptimizationStatus _statusProvider;

    public StorageOptimizer(IDataStore dataStore, StorageOptimizationStatus statusProvider)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
    }

    /// <summary>
    /// Coalesces spans one at a time until the budget is spent, cancellation is requested, or
    /// CoalesceNext reports nothing left. The budget is checked before each call, so the last span
    /// may run past it.
    /// </summary>
    public void Optimize(TimeSpan allocatedIndexingTime, CancellationToken cancel)
    {
        using var act = _log.StartActivity("Optimize storage");
        try
        {
            var sw = Stopwatch.StartNew();
            var spans = 0;
            while (sw.Elapsed < allocatedIndexingTime && !cancel.IsCancellationRequested)
            {
                if (!_dataStore.CoalesceNext(cancel))
                    break;

                ++spans;
            }

            act.AddProperty("SpanCount", spans);
            _log.Information("Coalesced {SpanCount} stable spans in {Elapsed:0.000} ms", spans, sw.ElapsedMilliseconds);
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
