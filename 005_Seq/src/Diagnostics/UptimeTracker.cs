/*
 * Captures the UTC time when the tracker is constructed and reports the time elapsed since then,
 * logging it as days to two decimals and as the raw TimeSpan.
 */
using System;
using Autofac;
using Serilog;

namespace Seq.Diagnostics
{
    class UptimeTracker : IStartable
    {
        readonly DateTime _upSince = DateTime.UtcNow;
        public TimeSpan Uptime => DateTime.UtcNow - _upSince;

        public void WriteUptime()
        {
            var uptimeLog = Log.ForContext<UptimeTracker>();
            uptimeLog.Information("Seq has been running for {UptimeDays:N2} days ({Uptime})", Uptime.TotalDays, Uptime);
        }

        public void Start()
        {
        }
    }
}
