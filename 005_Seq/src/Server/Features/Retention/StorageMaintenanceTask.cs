/*
 * Server task run every 30 seconds that performs storage maintenance whenever the schedule allows.
 * Retention runs first, then storage optimization in the time that is left. The whole run is
 * traced as one activity whose completion level reflects the outcome and the duration.
 */
using System.Diagnostics;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Server.Features.DiskStorage;
using Seq.Server.Tasks;
using Serilog;
using Serilog.Events;
using SerilogTracing;

namespace Seq.Server.Features.Retention;

[ServerTask("Storage maintenance", cycleTimeMilliseconds: CycleTimeMilliseconds, reliable: true)]
class StorageMaintenanceTask : IServerTask
{
    const int CycleTimeMilliseconds = 30 * 1000;
    /// <summary>
    /// Retention and optimization together aim to finish within ten minutes. Optimization always
    /// gets at least one minute, even if retention used up the whole target.
    /// </summary>
    static readonly TimeSpan TargetProcessingTime = TimeSpan.FromMinutes(10);
    static readonly TimeSpan MinimumOptimizerAllocation = TimeSpan.FromMinutes(1);

    readonly ILogger _log = Log.ForContext<StorageMaintenanceTask>();
    readonly RetentionProcessor _retentionProcessor;
    readonly StorageOptimizer _optimizer;
    readonly FreeStorageSpaceTracker _freeStorageSpaceTracker;
    readonly StorageMaintenanceSchedule _storageMaintenanceSchedule;

    public StorageMaintenanceTask(
        RetentionProcessor retentionProcessor,
        StorageOptimizer optimizer,
        FreeStorageSpaceTracker freeStorageSpaceTracker,
        StorageMaintenanceSchedule storageMaintenanceSchedule)
    {
        _retentionProcessor = retentionProcessor ?? throw new ArgumentNullException(nameof(retentionProcessor));
        _optimizer = optimizer ?? throw new ArgumentNullException(nameof(optimizer));
        _freeStorageSpaceTracker = freeStorageSpaceTracker;
        _storageMaintenanceSchedule = storageMaintenanceSchedule;
    }
    
    public void Execute(CancellationToken cancel)
    {
        // Cycles end here until the schedule's time or ingest threshold has passed.
        if (!_storageMaintenanceSchedule.TryBeginMaintenance())
            return;
        
        var overallStopwatch = Stopwatch.StartNew();
        using var activity = _log.StartActivity("Storage maintenance");
        try
        {
            // Apply storage retention.
            _retentionProcessor.Apply(cancel);

            // Allocate remaining processing time to indexing, up to the target.
            var elapsed = overallStopwatch.Elapsed;
            // Optimization gets the larger of one minute and whatever remains of ten minutes.
            // Retention taking 4 minutes leaves 6, while retention taking 12 minutes still yields
            // 1.
            var indexingAllocation = TimeSpan.FromTicks(Math.Max(
                MinimumOptimizerAllocation.Ticks,
                (TargetProcessingTime - elapsed).Ticks));
            
            _log.Information(
                "Retention processing took {Elapsed} ms; allocating {Allocation} ms for storage optimization",
                elapsed.TotalMilliseconds,
                indexingAllocation.TotalMilliseconds);
            
            // Check store not full.
            if (_freeStorageSpaceTracker.Read().IsFreeSpaceExhausted)
            {
                // Optimization is skipped when free space is exhausted, but retention has already
                // run, and the activity ends as a warning.
                Log.Warning("Skipping storage optimization; free storage space has dropped below the configured limit");
                activity.Complete(LogEventLevel.Warning);
                return;
            }
            
            // Optimize.
            _optimizer.Optimize(indexingAllocation, cancel);
            
            // Record full allocation.
            elapsed = overallStopwatch.Elapsed;
            // A run that took ten minutes or more is marked as a warning.
            activity.Complete(elapsed < TargetProcessingTime ? LogEventLevel.Information : LogEventLevel.Warning);
        }
        catch (Exception ex)
        {
            // The failure is recorded on the activity and rethrown to the task host. Optimizer
            // failures never arrive here, because Optimize catches its own.
            activity.Complete(LogEventLevel.Error, ex);
            throw;
        }
    }
}
