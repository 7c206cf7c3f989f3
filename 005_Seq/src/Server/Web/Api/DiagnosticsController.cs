/*
 * Serves the read-only diagnostics endpoints under api/diagnostics: live rate metrics, day-long
 * metric histograms, storage consumption over time, status messages, the ingestion log and a
 * downloadable system report, plus one POST that records usage telemetry. Each action is gated by
 * its own Demand permission, and every response is marked no-cache after the action runs.
 * Dependencies are held as Lazy values, so a request resolves only the services its action
 * touches. The storage endpoint is the most involved: it spreads each storage tick's byte counts
 * across fixed-width reporting intervals in proportion to overlap, then fills gaps with zero rows.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Seq.Api.Internal.Model.Telemetry;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Api.Model.Diagnostics.Storage;
using Seq.Api.Model.Shared;
using Seq.Diagnostics;
using Seq.Diagnostics.Metrics;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Status;
using Seq.Server.Features.Audit;
using Seq.Server.Features.DiskStorage;
using Seq.Server.Features.Indexing;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Telemetry;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;
using Serilog.Formatting.Display;
using Seq.Cluster.Diagnostics;
using Seq.Data;
using Seq.Data.Security;
using Seq.Diagnostics.Ingestion;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Server.Features.Licensing;
using Seq.Util;
using Seq.Util.Cryptography;

namespace Seq.Server.Web.Api
{
    [Route("api/diagnostics")]
    sealed class DiagnosticsController : ResourceController
    {
        readonly Lazy<IEventStoreDiagnostics> _eventStore;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<FreeStorageSpaceTracker> _storageTracker;
        readonly Lazy<ClusterNodeMetricsCounters> _clusterCounters;
        readonly Lazy<TelemetryClient> _telemetry;
        readonly Lazy<IAuditLog> _auditLog;

        /// <summary>
        /// The base resource name "diagnostics" is what the Qualify calls in DescribeResources
        /// build their links from.
        /// </summary>
        public DiagnosticsController(Lazy<IEventStoreDiagnostics> eventStore, Lazy<SystemSettings> settings, Lazy<LicenseStatusTracker> licenseStatus,
            Lazy<FreeStorageSpaceTracker> storageTracker, Lazy<ClusterNodeMetricsCounters> clusterCounters, Lazy<TelemetryClient> telemetry, Lazy<IAuditLog> auditLog) : base("diagnostics")
        {
            _eventStore = eventStore;
            _settings = settings;
            _licenseStatus = licenseStatus;
            _storageTracker = storageTracker;
            _clusterCounters = clusterCounters;
            _telemetry = telemetry;
            _auditLog = auditLog;
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
            // Runs after every action in this controller, so metrics, status and storage figures
            // are never served from a cache.
            SetNoCache(context.HttpContext);
        }

        [HttpGet, Route("metrics"), Demand(Permission.Project)]
        public IActionResult GetServerMetrics([FromServices] UptimeTracker uptimeTracker)
        {
            // The process handle is used only for its thread count, and uptime comes from the
            // injected tracker rather than the process start time.
            var uptime = uptimeTracker.Uptime;
            var process = Process.GetCurrentProcess();
            // Rates come from shared aggregators; write and indexing times are millisecond rates
            // turned into TimeSpans, while event, byte and payload rates are truncated to int by
            // the casts.
            var part = new ServerMetricsPart
            {
                EventStoreDiskRemainingBytes = _storageTracker.Value.Read().FreeSpaceRemainingBytes,
                EventStoreWriteTimeLastMinute = TimeSpan.FromMilliseconds(EngineMetrics.WriteTime.GetAggregator().RatePerMinute),
                EventStoreIndexingTimeLastDay = TimeSpan.FromMilliseconds(EngineMetrics.IndexingTime.GetAggregator().RatePerDay),
                InputArrivedEventsPerMinute = (int)ServerMetrics.ArrivedEvents.GetAggregator().RatePerMinute,
                InputIngestedEventsPerMinute = (int)ServerMetrics.IngestedEvents.GetAggregator().RatePerMinute,
                InputIngestedBytesPerMinute = (int)ServerMetrics.IngestedData.GetAggregator().RatePerMinute,
                InvalidPayloadsPerMinute = (int)ServerMetrics.InvalidPayloads.GetAggregator().RatePerMinute,
                HttpUnauthorizedPayloadsPerMinute = (int)ServerMetrics.UnauthorizedPayloads.GetAggregator().RatePerMinute,
                ProcessUptime = uptime,
                ProcessThreads = process.Threads.Count,
                QueriesPerMinute = (int)EngineMetrics.DataStoreQueries.GetAggregator().RatePerMinute
            };
            return Json(part);
        }

        [HttpGet, Route("report"), Demand(Permission.System)]
        public IActionResult GetFullSystemReport([FromServices] DiagnosticReportCollector reportCollector)
        {
            // The audit entry is written before any report content is produced, so a request is
            // recorded even if streaming later fails.
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Diagnostics", "ProduceDiagnosticReport", "Collecting diagnostic report");

            // The report is written straight to the response stream, and the writer is flushed so
            // buffered text reaches the client; the hex of the current UTC ticks makes each
            // download's file name distinct.
            return Content("text/plain", async s =>
            {
                var sw = new StreamWriter(s);
                reportCollector.CollectDiagnosticReport(sw);
                await sw.FlushAsync();
            }).SetHeader("Content-Disposition", $"attachment; filename=seq-diagnostics-{DateTime.UtcNow.Ticks:x}.txt");
        }

        [HttpGet, Route("ingestion"), Demand(Permission.System)]
        public IActionResult GetIngestionLog()
        {
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Diagnostics", "ProduceIngestionLog", "Collecting ingestion log");

            // The log is read once before the response starts, so the streamed text reflects the
            // events held at request time.
            var events = IngestionLog.Read();
            // Each event becomes one line with an ISO 8601 timestamp, a three-letter upper-case
            // level and the rendered message, followed by any exception text.
            var formatter = new MessageTemplateTextFormatter("[{Timestamp:o} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            return Content("text/plain", async s =>
            {
                var sw = new StreamWriter(s);
                foreach (var evt in events)
                {
                    formatter.Format(evt, sw);
                }
                await sw.FlushAsync();
            });
        }

        [HttpGet, Route("cluster/metrics"), Demand(Permission.System)]
        public IActionResult ClusterMetrics()
        {
            // Queries native storage metrics, cancelling if the client disconnects, and picks four
            // incoming-connection counters by their fixed keys.
            var metrics = _eventStore.Value.QueryMetrics(HttpContext.RequestAborted);
            var part = new ClusterMetricsPart
            {
                ConnectionAccepted = metrics.NativeStorageMetrics["NET_INCOMING_SOCKET_ACCEPTED"].Value,
                ConnectionInvalidKey = metrics.NativeStorageMetrics["NET_INCOMING_NOT_ESTABLISHED_INVALID_KEY"].Value,
                ConnectionNotEstablished = metrics.NativeStorageMetrics["NET_INCOMING_NOT_ESTABLISHED_ERR"].Value,
                ConnectionEstablished = metrics.NativeStorageMetrics["NET_INCOMING_ESTABLISHED"].Value
            };
            return Json(part);
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult DescribeResources()
        {
            // Advertises the diagnostics links; the braced parts are query and path templates that
            // a client fills in, such as the storage range and interval.
            var part = new ResourceGroup
            {
                Links =
                {
                    { "Self", Qualify("/resources") },
                    { "ServerMetrics", Qualify("/metrics") },
                    { "Storage", Qualify("/storage{?rangeStart,rangeEnd,intervalSeconds}") },
                    { "IngestionLog", Qualify("/ingestion") },
                    { "ServerStatus", Qualify("/status{?initial}") },
                    { "FullSystemReport", Qualify("/report") },
                    { "Metric", Qualify("/metrics/{measurement}") },
                    { "UsageTelemetry", Qualify("/usage-telemetry") },
                    { "ClusterMetrics", Qualify("/cluster/metrics") },
                }
            };
            return Json(part);
        }

        [HttpPost, Route("usage-telemetry"), Demand(Permission.Read)]
        public IActionResult RecordUserTelemetry()
        {
            var eventPart = ReadBody<UsageTelemetryEventPart>();
            // A blank or whitespace event name is rejected with a bad-request error before
            // anything is written.
            if (string.IsNullOrWhiteSpace(eventPart.TelemetryEventName))
                throw new BadRequestException("Usage telemetry event is invalid.");

            // The event is tied to the caller's id with the configured salt; when no salt is set,
            // a fresh 20-character nonce is generated on each call instead.
            _telemetry.Value.WriteUsageEvent(eventPart, CurrentPrincipal.Id, _settings.Value.Current.UsageTelemetrySalt ?? Nonce.Generate(20));

            return Ok();
        }

        [HttpGet, Route("status"), Demand(Permission.Read)]
        public IActionResult GetServerStatus([FromServices] IEnumerable<ISystemStatusMessageProvider> providers)
        {
            // A request without initial=true counts as ongoing use and notifies the license
            // tracker; the first status request is not counted.
            var initial = DefaultedBoolQuery("initial");
            if (!initial)
                _licenseStatus.Value.Usage30SPlus();

            var statusMessages = new List<StatusMessagePart>();
            // Only providers that currently report a message contribute, so with no active
            // messages the response holds an empty array.
            foreach (var provider in providers)
            {
                if (provider.TryGetSystemStatusMessage(out var message))
                {
                    statusMessages.Add(new StatusMessagePart { Level = message.Level.ToString(), Message = message.Message });
                }
            }

            var part = new ServerStatusPart
            {
                StatusMessages = statusMessages.ToArray()
            };

            return Json(part);
        }

        [HttpGet, Route("metrics/{measurement}"), Demand(Permission.Project)]
        public IActionResult GetMetric(string measurement)
        {
            // Names are matched case-insensitively, so "Input.ArrivedEvents" selects the same
            // counter; any other name ends in 404 before a counter is used.
            RateCounter? counter;
            switch (measurement.ToLowerInvariant())
            {
                case "input.arrivedevents":
                    counter = ServerMetrics.ArrivedEvents.GetAggregator();
                    break;
                case "input.ingestedevents":
                    counter = ServerMetrics.IngestedEvents.GetAggregator();
                    break;
                case "input.ingestedbytes":
                    counter = ServerMetrics.IngestedData.GetAggregator();
                    break;
                case "input.invalidpayloads":
                    counter = ServerMetrics.InvalidPayloads.GetAggregator();
                    break;
                case "http.unauthorizedpayloads":
                    counter = ServerMetrics.UnauthorizedPayloads.GetAggregator();
                    break;
                case "clusternode.bytessent":
                    counter = _clusterCounters.Value.BytesSent;
                    break;
                case "clusternode.bytesreceived":
                    counter = _clusterCounters.Value.BytesReceived;
                    break;
                case "storage.indexingtime":
                    counter = EngineMetrics.IndexingTime.GetAggregator();
                    break;
                case "storage.writetime":
                    counter = EngineMetrics.WriteTime.GetAggregator();
                    break;
                default:
                    return NotFound();
            }

            // Whatever counter was chosen, the response is its histogram over the last day
            // converted to the API shape.
            var result = counter.GetLastDayHistogram().ToApiType();
            return Json(result);
        }

        [HttpGet, Route("storage"), Demand(Permission.Project)]
        public IActionResult GetStorageConsumption([FromQuery] int? intervalSeconds, [FromServices] EventStoreIndexer indexer)
        {
            // A missing interval passes this check because the pattern does not match null; zero
            // or negative values are rejected.
            if (intervalSeconds is <= 0)
                return BadRequest("The interval must be a positive number of seconds.");

            var rangeBounds = _eventStore.Value.QueryStorageRange(HttpContext.RequestAborted);
            // With no interval given, each row covers 86400 seconds, one day.
            var interval = TimeSpan.FromSeconds(intervalSeconds ?? 86400);
            var requestedRangeStart = OptionalDateTimeQuery("rangeStart");
            var requestedRangeEnd = OptionalDateTimeQuery("rangeEnd");

            // The lifted comparison is false when either bound is missing, so the order is only
            // checked when both are supplied.
            if (requestedRangeEnd < requestedRangeStart)
                return BadRequest("The range start must be before or equal to the range end.");

            // Indexes are synchronized first so the consumption figures below reflect indexing
            // work done up to this request.
            indexer.SynchronizeIndexes(HttpContext.RequestAborted);

            var tickInterval = _eventStore.Value.QueryTickInterval(HttpContext.RequestAborted);

            var intervals = new Dictionary<DateTime, TickStorageConsumption>();
            // When no start was requested, the first tick returned becomes the start, so all later
            // intervals align to that tick's start.
            foreach (var tickConsumption in _eventStore.Value.QueryStorageConsumption(new DateTimeRangeBounds(requestedRangeStart, requestedRangeEnd), HttpContext.RequestAborted))
            {
                var rangeStart = requestedRangeStart ?? tickConsumption.TickStart;
                if (requestedRangeStart == null)
                {
                    requestedRangeStart = rangeStart;
                }

                // An empty tick still anchors the range start above, but adds no bytes.
                if (tickConsumption.IsEmpty)
                    continue;

                // Each tick may contribute to several intervals, and several ticks may land in one
                // interval; matching interval starts are summed.
                foreach (var (intervalStart, tickValue) in CoveredIntervals(rangeStart, interval, tickConsumption, tickInterval))
                {
                    var value = tickValue;
                    if (intervals.TryGetValue(intervalStart, out var existing))
                    {
                        // The loop value is copied to a local because a foreach iteration variable
                        // cannot be passed by ref.
                        intervals[intervalStart] = existing.WithAdded(ref value);
                    }
                    else
                    {
                        intervals[intervalStart] = value;
                    }
                }
            }

            // Without a requested end, the range stops one interval after the latest interval that
            // received data; if no tick had data, the end stays unset.
            if (requestedRangeEnd == null && intervals.Count > 0)
            {
                requestedRangeEnd = intervals.Keys.MaxBy(k => k) + interval;
            }

            var rows = new List<object[]>();

            if (requestedRangeStart.HasValue)
            {
                // Walks every interval from start to end, so gaps appear as zero rows; if the end
                // is still unset the comparison is false and no rows are produced.
                for (var instant = requestedRangeStart.Value; instant < requestedRangeEnd; instant += interval)
                {
                    if (intervals.TryGetValue(instant, out var c))
                    {
                        rows.Add(new object[]
                            {
                                instant,
                                c.BufferedBytes,
                                c.UnindexedBytes,
                                c.IndexedBytes,
                                c.OutdatedBytes,
                                c.IndexBytes
                            });
                    }
                    else
                    {
                        // A zero row keeps the series continuous for intervals that no tick
                        // overlapped.
                        rows.Add(new object[] { instant, 0, 0, 0, 0, 0 });
                    }
                }
            }

            // Missing range bounds fall back to the current time, so the response always carries
            // both a range and a full range.
            var now = DateTime.UtcNow;
            var result = new StorageConsumptionPart
            {
                IntervalSeconds = (uint)interval.TotalSeconds,
                TickIntervalSeconds = (uint)tickInterval.TotalSeconds,
                Range = new DateTimeRangePart(requestedRangeStart ?? now, requestedRangeEnd ?? now),
                FullRange = new DateTimeRangePart(rangeBounds.Start ?? now, rangeBounds.End ?? now),
                Results = new RowsetPart
                {
                    Columns = new[]
                    {
                        new ColumnDescriptionPart("timestamp_start", ColumnType.Timestamp),
                        new ColumnDescriptionPart("buffered_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("unindexed_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("indexed_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("outdated_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("index_bytes", ColumnType.Integer),
                    },
                    Rows = rows.ToArray()
                }
            };

            return Json(result);
        }

        /// <summary>
        /// Splits one tick's byte counts across the reporting intervals it overlaps, each share
        /// being the overlap's fraction of the tick duration, and keys each share by its interval
        /// start.
        /// </summary>
        static IEnumerable<(DateTime, TickStorageConsumption)> CoveredIntervals(DateTime rangeStart, TimeSpan interval, TickStorageConsumption tickStorageConsumption, TimeSpan tickDuration)
        {
            var tickEnd = tickStorageConsumption.TickStart + tickDuration;

            // Integer division floors, so the first interval tried is the one containing the tick
            // start; a range start at or after the tick start begins from the range start itself.
            // Example: range start 00:00, one-hour interval, tick starting 02:30 gives offset 2,
            // so the walk begins at 02:00.
            var intervalStartOffsetStart = rangeStart < tickStorageConsumption.TickStart
                ? (tickStorageConsumption.TickStart.Ticks - rangeStart.Ticks) / interval.Ticks
                : 0;

            DateTime intervalEnd;
            // Stops once an interval begins at or after the tick end, so only intervals that can
            // overlap the tick are visited.
            for (var intervalStart = rangeStart + interval * intervalStartOffsetStart; intervalStart < tickEnd; intervalStart = intervalEnd)
            {
                intervalEnd = intervalStart + interval;
                var intervalRange = new DateTimeRangeBounds(intervalStart, intervalEnd);
                var tickRange = new DateTimeRange(tickStorageConsumption.TickStart, tickEnd);
                var overlap = intervalRange.Overlap(tickRange);
                // An interval that does not overlap the tick yields nothing.
                if (overlap == null)
                    continue;

                var overlapStart = overlap.Value.Start;
                var overlapEnd = overlap.Value.End;
                var overlapDuration = overlapEnd - overlapStart;
                // Example: a one-hour tick from 00:30 and one-hour intervals from 00:00 give 30
                // minutes of overlap in 00:00–01:00 and 30 minutes in 01:00–02:00, a proportion of
                // 0.5 each, so each interval gets half of every byte count.
                var overlapProportion = overlapDuration / tickDuration;
                // The tick start is set to DateTime.MinValue because the interval start in the
                // tuple carries the time; the ulong casts truncate, so the shares can add up to
                // slightly less than the tick's totals.
                yield return (intervalStart, new TickStorageConsumption(
                    DateTime.MinValue,
                    (ulong) (overlapProportion * tickStorageConsumption.BufferedBytes),
                    (ulong) (overlapProportion * tickStorageConsumption.UnindexedBytes),
                    (ulong) (overlapProportion * tickStorageConsumption.IndexedBytes),
                    (ulong) (overlapProportion * tickStorageConsumption.OutdatedBytes),
                    (ulong) (overlapProportion * tickStorageConsumption.IndexBytes)));
            }
        }
    }
}
