/*
 * Coalesces stable storage spans through the data store, one step at a time, until the time
 * allotment runs out, cancellation is requested, or no more work remains. Failures are logged on
 * the activity and shown as an error status message rather than thrown, and a successful run
 * clears that message.
 */
using System.Diagnostics;
using Seq.Diagnostics.Status;
using Seq.Engine.Queries;
using Serilog;
using Serilog.Events;
using SerilogTracing;

namespace Seq.Server.Features.Retention;

class StorageOptimizer
{
    readonly ILogger _log = Log.ForContext<StorageOptimizer>();
    readonly IDataStore _dataStore;
    readonly StorageOptimizationStatus _statusProvider;

    public StorageOptimizer(IDataStore dataStore, StorageOptimizationStatus statusProvider)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
    }
    
    public void Optimize(TimeSpan allocatedIndexingTime, CancellationToken cancel)
    {
        using var activity = _log.StartActivity("Optimize storage");
        try
        {
            // Coalesce spans. The underlying logic will do nothing if there are no stable spans, or if other parts
            // of the system have not caught up with the most recent stable spans.
            
            var stopwatch = Stopwatch.StartNew();
            var spanCount = 0;
            // Time is checked only before each step, so a step that begins just before the
            // allotment ends can run past it.
            while (stopwatch.Elapsed < allocatedIndexingTime && !cancel.IsCancellationRequested)
            {
                // A false result from the store means there is nothing more to coalesce right now.
                if (!_dataStore.CoalesceNext(cancel))
                    break;

                spanCount++;
            }

            activity.AddProperty("SpanCount", spanCount);
            _log.Information(
                "Coalesced {SpanCount} stable spans in {Elapsed:0.000} ms",
                spanCount,
                stopwatch.ElapsedMilliseconds);
            
            // Clears any failure message left by an earlier run.
            _statusProvider.Reset();
        }
        catch (Exception ex)
        {
            activity.Complete(LogEventLevel.Error, ex);
            _statusProvider.SetSystemStatusMessage(
                new SystemStatusMessage(
                    LogEventLevel.Error,
                    $"The storage optimization attempt failed. Storage optimization may be temporarily disrupted if manual event deletion is requested."));
        }
    }
}
