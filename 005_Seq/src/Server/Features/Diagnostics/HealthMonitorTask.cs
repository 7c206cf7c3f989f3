/*
 * Each time the task runner executes it, writes one information event with the process working
 * set, uptime, thread-pool metrics and event-store metrics. Both data sources are supplied through
 * the constructor.
 */
using System;
using System.Threading;
using Flare.Events;
using Serilog;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Diagnostics
{
    [ServerTask("Health Monitor", 3600000)]
    class HealthMonitorTask : IServerTask
    {
        readonly PerformanceData _performanceData;
        readonly IRawStorage _eventStore;
        readonly ILogger _log = Log.ForContext<HealthMonitorTask>();

        public HealthMonitorTask(PerformanceData performanceData, IRawStorage eventStore)
        {
            _performanceData = performanceData ?? throw new ArgumentNullException(nameof(performanceData));
            _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        }

        public void Execute(CancellationToken cancel)
        {
            var workingSet = _performanceData.WorkingSetBytes;
            var uptime = _performanceData.Uptime;
            var threadPoolMetrics = _performanceData.CurrentThreadPoolMetrics;
            var eventStoreMetrics = _eventStore.GetMetrics();

            // `:c` prints the `TimeSpan` in its constant format. `@` makes the logger capture the
            // metric objects' properties as structured data instead of using `ToString`.
            _log.Information("Uptime {Uptime:c}; Working set {WorkingSet} bytes; Thread pool {@ThreadPoolMetrics}; Event store {@EventStore}",
                uptime, workingSet, threadPoolMetrics, eventStoreMetrics);
        }
    }
}
