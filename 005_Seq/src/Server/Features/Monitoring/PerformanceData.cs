/*
 * Reports process health figures on demand: time since this object was built, the process working
 * set, and how many thread-pool threads are free. Each property reads live values at the moment it
 * is called, so two reads can differ.
 */
using Serilog;
using System;
using System.Threading;

namespace Seq.Server.Features.Monitoring
{
    public class PerformanceData
    {
        readonly ILogger _log = Serilog.Log.ForContext<PerformanceData>();
        /// <summary>
        /// Captured once at construction, so Uptime counts from when this instance was created.
        /// </summary>
        readonly DateTime _upSince = DateTime.UtcNow;

        public TimeSpan Uptime => DateTime.UtcNow - _upSince;
        public long WorkingSetBytes => Environment.WorkingSet;

        public ThreadPoolMetrics CurrentThreadPoolMetrics
        {
            get
            {
                int available, iocp;
                ThreadPool.GetAvailableThreads(out available, out iocp);

                return new ThreadPoolMetrics
                {
                    AvailableUser = available,
                    AvailableIocp = iocp
                };
            }
        }

        /// <summary>
        /// Holds one reading; worker and I/O completion-port counts come from the same
        /// GetAvailableThreads call.
        /// </summary>
        public sealed class ThreadPoolMetrics
        {
            public int AvailableUser { get; set; }
            public int AvailableIocp { get; set; }
        }
    }
}
