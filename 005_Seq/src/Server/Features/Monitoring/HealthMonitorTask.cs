/*
 * Server task that, each time it runs, logs one information event with the uptime, working set,
 * thread-pool metrics and event store cache metrics. The ServerTask attribute registers it and
 * gives its interval value.
 */
using System;
using Seq.Server.Tasks;
using Serilog;
using Serilog.Events;
using Seq.Storage.Events;

namespace Seq.Server.Features.Monitoring
{
    [ServerTask("Health Monitor", 3600000)]
    public class HealthMonitorTask: IServerTask
    {
        readonly PerformanceData _performanceData;
        readonly IRawStorage _eventStore;
        readonly ILogger _log = Serilog.Log.ForContext<HealthMonitorTask>();
        
        public HealthMonitorTask(PerformanceData performanceData, IRawStorage eventStore)
        {
            if (performanceData == null) throw new ArgumentNullException("performanceData");
            _performanceData = performanceData;
            _eventStore = eventStore;
        }

        public void Execute(System.Threading.CancellationToken cancel)
        {
            var workingSet = _performanceData.WorkingSetBytes;
            var uptime = _performanceData.Uptime;
            var threadPool = _performanceData.CurrentThreadPoolMetrics;
            // All four values are read before anything is logged, so an exception from
            // GetCacheMetrics means no event is written.
            var cache = _eventStore.GetCacheMetrics();
            
            // The @ prefix makes Serilog capture the thread-pool and cache objects as structured
            // properties, and the c specifier sets the format of Uptime.
            _log.Information(
                "Uptime {Uptime:c}; " +
                "Working set {WorkingSet} bytes; " +
                "Thread pool {@ThreadPoolMetrics}; " +
                "Cache {@Cache}",
                uptime,
                workingSet,
                threadPool,
                cache);
        }
    } 
}
