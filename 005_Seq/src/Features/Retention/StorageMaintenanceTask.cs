/*
 * Server task that runs storage maintenance whenever the schedule allows. It applies retention
 * policies, then gives the storage optimizer what remains of a 10-minute target, with at least 1
 * minute. Optimization is skipped, and the activity completes as a warning, when free storage
 * space is exhausted. Any exception completes the activity as an error and is rethrown.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Seq.Features.DiskStorage;
using Seq.Tasks;
using SerilogTracing;
using Serilog;
using Serilog.Events;

namespace Seq.Features.Retention;

[ServerTask("Storage maintenance", 30 * 1000, true, false)]
class StorageMaintenanceTask : IServerTask
{
    const int CycleTimeMilliseconds = 30 * 1000;

    static readonly TimeSpan TargetProcessingTime = TimeSpan.FromMinutes(10);
    static readonly TimeSpan MinimumOptimizerAllocation = TimeSpan.FromMinutes(1);

    readonly ILogger _log = Log.ForContext<StorageMaintenanceTask>();
    readonly RetentionProcessor _retentionProcessor;
    readonly StorageOptimizer _optimizer;
    readonly FreeStorageSpaceTracker _freeStorageSpaceTracker;
    readonly StorageMaintenanceSchedule _storageMaintenanceSchedule;

    public StorageMaintenanceTask(RetentionProcessor retentionProcessor, StorageOptimizer optimizer, FreeStorageSpaceTracker freeStorageSpaceTracker, StorageMaintenanceSchedule storageMaintenanceSchedule)
    {
        _retentionProcessor = retentionProcessor ?? throw new ArgumentNullException(nameof(retentionProcessor));
        _optimizer = optimizer ?? throw new ArgumentNullException(nameof(optimizer));
        _freeStorageSpaceTracker = freeStorageSpaceTracker;
        _storageMaintenanceSchedule = storageMaintenanceSchedule;
    }

    public void Execute(CancellationToken cancel)
    {
        // When the schedule declines, the task does nothing: no stopwatch or activity is started.
        if (!_storageMaintenanceSchedule.TryBeginMaintenance())
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        using var act = _log.StartActivity("Storage maintenance");
        try
        {
            _retentionProcessor.Apply(cancel);

            var timeSoFar = sw.Elapsed;
            // Example: retention taking 3 minutes leaves 7 minutes for optimization. Retention
            // taking 12 minutes makes the difference negative, so the 1-minute minimum applies.
            var allocatedOptimizerTime = TimeSpan.FromTicks(Math.Max(MinimumOptimizerAllocation.Ticks, (TargetProcessingTime - timeSoFar).Ticks));

            _log.Information(
                "Retention processing took {Elapsed} ms; allocating {Allocation} ms for storage optimization",
                timeSoFar.TotalMilliseconds,
                allocatedOptimizerTime.TotalMilliseconds);

            if (_freeStorageSpaceTracker.Read().IsFreeSpaceExhausted)
            {
                Log.Warning("Skipping storage optimization; free storage space has dropped below the configured limit");
                act.Complete(LogEventLevel.Warning);
                return;
            }

            _optimizer.Optimize(allocatedOptimizerTime, cancel);

            var totalTime = sw.Elapsed;
            // A run whose two phases together reach the 10-minute target completes at Warning
            // level.
            act.Complete(totalTime < TargetProcessingTime ? LogEventLevel.Information : LogEventLevel.Warning);
        }
        catch (Exception ex)
        {
            act.Complete(LogEventLevel.Error, ex);
            throw;
        }
    }
}
