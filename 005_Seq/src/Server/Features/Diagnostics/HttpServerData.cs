/*
 * Listens to ASP.NET Core hosting and Kestrel event counters and keeps the latest converted value
 * of each tracked counter. The runtime calls OnEventSourceCreated for each event source. Sources
 * named in _metrics get their counters enabled at the configured interval, and OnEventWritten then
 * stores each arriving sample in its Metric. GetMetrics flattens the active buckets into a
 * snapshot. Reads and writes of bucket and metric state go through _sync, because counter events
 * and GetMetrics callers can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using Autofac;

namespace Seq.Server.Features.Diagnostics
{
    public class HttpServerData : EventListener, IStartable
    {
        readonly int _sampleIntervalSeconds;
        /// <summary>
        /// Keyed by event source name. Each bucket maps a counter name to a Metric whose Kind names
        /// the payload field to read, "Max" or "Increment". The per-second rates divide that field
        /// by the sample interval: an Increment of 50 over a 10-second interval stores 5.
        /// </summary>
        readonly Dictionary<string, MetricBucket> _metrics = new()
        {
            {
                "Microsoft.AspNetCore.Hosting",
                new MetricBucket("AspNetCoreHosting", new Dictionary<string, Metric>
                {
                    {"current-requests", new Metric("CurrentRequests", "Max", (_, value) => Convert.ToUInt64(value))},
                    {"failed-requests", new Metric("FailedRequests", "Max", (_, value) => Convert.ToUInt64(value))},
                    {"requests-per-second", new Metric("RequestsPerSecond", "Increment", (interval, value) => Convert.ToUInt64(Convert.ToDouble(value) / Convert.ToDouble(interval)))},
                })
            },
            {
                "Microsoft-AspNetCore-Server-Kestrel",
                new MetricBucket("Kestrel", new Dictionary<string, Metric>
                {
                    {"current-connections", new Metric("CurrentConnections", "Max", (_, value) => Convert.ToUInt64(value))},
                    {"connections-per-second", new Metric("ConnectionsPerSecond", "Increment", (interval, value) => Convert.ToUInt64(Convert.ToDouble(value) / Convert.ToDouble(interval)))},
                    {"connection-queue-length", new Metric("ConnectionQueueLength", "Max", (_, value) => Convert.ToUInt64(value))},
                    {"request-queue-length", new Metric("RequestQueueLength", "Max", (_, value) => Convert.ToUInt64(value))},
                    {"failed-tls-handshakes", new Metric("FailedTlsHandshakes", "Increment", (_, value) => Convert.ToUInt64(value))},
                })
            }
        };
        readonly object _sync = new();
        /// <summary>
        /// Holds sources reported before the constructor body runs; they are replayed once it does.
        /// </summary>
        readonly List<EventSource> _pendingSources = new();
        bool _initialized;
        
        /// <summary>
        /// The EventListener base constructor reports already-existing sources before this body
        /// runs, while _sampleIntervalSeconds is still unset, so those sources are queued and
        /// enabled here instead. Field initializers run before the base constructor, so _metrics,
        /// _sync and _pendingSources already exist at that point.
        /// </summary>
        public HttpServerData(int sampleIntervalSeconds)
        {
            _sampleIntervalSeconds = sampleIntervalSeconds;
            List<EventSource> pending;
            lock (_sync)
            {
                _initialized = true;
                pending = new List<EventSource>(_pendingSources);
                _pendingSources.Clear();
            }
            foreach (var source in pending)
                OnEventSourceCreated(source);
        }

        /// <summary>
        /// Autofac resolves IStartable components when the container is built, so this empty Start
        /// gets the listener created at that time.
        /// </summary>
        public void Start()
        {
        }

        public IReadOnlyDictionary<string, ulong> GetMetrics()
        {
            var result = new Dictionary<string, ulong>();
            
            lock (_sync)
            {
                foreach (var (_, bucket) in _metrics)
                {
                    // Buckets that have not yet delivered any EventCounters event are left out.
                    if (!bucket.Active) continue;
                    foreach (var (_, metric) in bucket.Values)
                    {
                        // The key joins bucket, metric and kind names, for example
                        // "AspNetCoreHostingCurrentRequestsMax"; a metric in an active bucket that
                        // never got a sample reports 0.
                        result[bucket.Name + metric.Name + metric.Kind] = metric.Value;
                    }
                }
            }

            return result;
        }

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            lock (_sync)
            {
                // Only the sources keyed in _metrics are enabled.
                if (!_metrics.ContainsKey(eventSource.Name))
                    return;
                if (!_initialized)
                {
                    _pendingSources.Add(eventSource);
                    return;
                }
            }
            // Called outside the lock; EventCounterIntervalSec sets how often counter samples are
            // published.
            EnableEvents(eventSource, EventLevel.Verbose, EventKeywords.All, new Dictionary<string, string>
            {
                ["EventCounterIntervalSec"] = _sampleIntervalSeconds.ToString()
            });
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            if (eventData.EventName != "EventCounters" || eventData.Payload == null)
                return;
            
            lock (_sync)
            {
                if (!_metrics.TryGetValue(eventData.EventSource.Name, out var bucket))
                    return;

                // Set once the source has sent counters, and never cleared.
                bucket.Active = true;

                foreach (var obj in eventData.Payload)
                {
                    if (obj is not IDictionary<string, object> counter || !counter.TryGetValue("Name", out var counterName))
                        continue;

                    if (!bucket.Values.TryGetValue(counterName.ToString(), out var metric))
                        continue;

                    // Each sample is taken to carry one counter, so the loop stops at the first
                    // tracked counter even when its Kind field is missing.
                    if (!counter.TryGetValue(metric.Kind, out var value))
                        break;
                    
                    metric.Set(_sampleIntervalSeconds, value);
                    break;
                }
            }
        }

        class MetricBucket
        {
            public MetricBucket(string name, Dictionary<string, Metric> values)
            {
                Name = name;
                Values = values;
            }
            
            public bool Active { get; set; }
            
            public string Name { get; } 
            
            public Dictionary<string, Metric> Values { get; }
        }

        class Metric
        {
            readonly Func<int, object, ulong> _convert;

            public Metric(string name, string kind, Func<int, object, ulong> convert)
            {
                _convert = convert;
                Name = name;
                Kind = kind;
            }

            public string Name { get; }
            
            public string Kind { get; }
            
            public ulong Value { get; private set; }

            /// <summary>
            /// Overwrites the previous sample; the only caller holds _sync.
            /// </summary>
            public void Set(int sampleIntervalSecs, object value)
            {
                Value = _convert(sampleIntervalSecs, value);
            }
        }
    }
}
