/*
 * Serves read-only diagnostics over HTTP under api/diagnostics: live rate metrics, one-day
 * histograms for named counters, an audited plain-text system report and ingestion log, cluster
 * connection counters, status messages, column statistics and a storage-consumption table, plus
 * one POST that records a usage telemetry event. Every dependency is held as a Lazy, so an action
 * resolves only the services it reads. The storage action does the most work: it reads per-tick
 * byte counts from the event store, splits each tick across a caller-chosen grid of intervals in
 * proportion to time overlap, then emits one row per interval, with zero rows where no data fell.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Api;
using Seq.Api.Internal.Model.Telemetry;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Api.Model.Diagnostics.ColumnStore;
using Seq.Api.Model.Diagnostics.Storage;
using Seq.Api.Model.Shared;
using Seq.Cluster.Diagnostics;
using Seq.Data.Security;
using Seq.Diagnostics;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Status;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.Audit;
using Seq.Features.Indexing;
using Seq.Features.Licensing;
using Seq.Features.Settings;
using Seq.Features.DiskStorage;
using Seq.Util.Cryptography;
using Seq.Web.Api.Shared;
using Seq.Web.Security;
using Seq.Features.Telemetry;
using Serilog.Templates;

namespace Seq.Web.Api
{
    #nullable enable
    /// <summary>
    /// Each action states its own Demand permission (Public, Read, Project, System or
    /// Organization), and the OnActionExecuted override below applies to all of them.
    /// </summary>
    [Route("api/diagnostics")]
    sealed class DiagnosticsController : ResourceController
    {
        /// <summary>
        /// Lazy wrappers defer construction of each service until an action first reads .Value, so
        /// a request that never touches, say, the cluster counters never resolves them.
        /// </summary>
        readonly Lazy<IEventStoreDiagnostics> _eventStore;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<FreeStorageSpaceTracker> _storageTracker;
        readonly Lazy<ClusterNodeMetricsCounters> _clusterCounters;
        readonly Lazy<TelemetryClient> _telemetry;
        readonly Lazy<IAuditLog> _auditLog;

        public DiagnosticsController(Lazy<IEventStoreDiagnostics> eventStore, Lazy<SystemSettings> settings, Lazy<LicenseStatusTracker> licenseStatus, Lazy<FreeStorageSpaceTracker> storageTracker, Lazy<ClusterNodeMetricsCounters> clusterCounters, Lazy<TelemetryClient> telemetry, Lazy<IAuditLog> auditLog) : base("diagnostics")
        {
            _eventStore = eventStore;
            _settings = settings;
            _licenseStatus = licenseStatus;
            _storageTracker = storageTracker;
            _clusterCounters = clusterCounters;
            _telemetry = telemetry;
            _auditLog = auditLog;
        }

        /// <summary>
        /// Runs after every action here, calling the base handler first and then SetNoCache on the
        /// response context, because these figures change from one request to the next.
        /// </summary>
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
            SetNoCache(context.HttpContext);
        }

        [HttpGet, Route("metrics"), Demand(Permission.Project)]
        public IActionResult GetServerMetrics([FromServices] UptimeTracker uptimeTracker)
        {
            // The int casts below truncate fractional rates, so a RatePerMinute of 1234.9 is
            // reported as 1234; write and indexing times are millisecond rates turned into
            // TimeSpans.
            var uptime = uptimeTracker.Uptime;
            var currentProcess = Process.GetCurrentProcess();

            return Json(new ServerMetricsPart
            {
                EventStoreDiskRemainingBytes = _storageTracker.Value.Read().FreeSpaceRemainingBytes,
                EventStoreWriteTimeLastMinute = TimeSpan.FromMilliseconds(EngineMetrics.WriteTimeMilliseconds.RatePerMinute),
                EventStoreIndexingTimeLastDay = TimeSpan.FromMilliseconds(EngineMetrics.IndexingTimeMilliseconds.RatePerDay),
                InputArrivedEventsPerMinute = (int)ServerMetrics.ArrivedEvents.GetAggregator().RatePerMinute,
                InputIngestedEventsPerMinute = (int)ServerMetrics.IngestedEvents.GetAggregator().RatePerMinute,
                InputIngestedBytesPerMinute = (int)ServerMetrics.IngestedData.GetAggregator().RatePerMinute,
                InvalidPayloadsPerMinute = (int) ServerMetrics.InvalidPayloads.GetAggregator().RatePerMinute,
                HttpUnauthorizedPayloadsPerMinute = (int) ServerMetrics.UnauthorizedPayloads.RatePerMinute,
                ProcessUptime = uptime,
                ProcessThreads = currentProcess.Threads.Count,
                QueriesPerMinute = (int)EngineMetrics.Queries.RatePerMinute
            });
        }

        /// <summary>
        /// Shares the GET action's auditing and output by delegating to it; only the route verb and
        /// the extra attributes differ.
        /// </summary>
        [HttpPost, Route("report"), Demand(Permission.System), WeakenCsrfContentTypeRestriction, BrowserDownloadOnly]
        public IActionResult PostToDownloadFullSystemReport(
            [FromServices] DiagnosticReportCollector reportCollector)
        {
            return GetFullSystemReport(reportCollector);
        }
        
        [HttpGet, Route("report"), Demand(Permission.System)]
        public IActionResult GetFullSystemReport(
            [FromServices] DiagnosticReportCollector reportCollector)
        {
            // The audit entry is written before the content callback is handed back, so the
            // request is recorded even if streaming the report later fails.
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Diagnostics", "ProduceDiagnosticReport", "Collecting diagnostic report");
            
            // The callback writes into the response stream through a buffering StreamWriter, and
            // the final FlushAsync pushes out any buffered tail; the attachment file name embeds
            // the current UTC tick count in hex, so each download gets a distinct name.
            return Content("text/plain", async s =>
            {
                var writer = new StreamWriter(s);
                reportCollector.CollectDiagnosticReport(writer);
                await writer.FlushAsync();
            }).SetHeader("Content-Disposition", $"attachment; filename=seq-diagnostics-{DateTime.UtcNow.Ticks:x}.txt");
        }
        
        [HttpGet, Route("ingestion"), Demand(Permission.System)]
        public IActionResult GetIngestionLog()
        {
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Diagnostics", "ProduceIngestionLog", "Collecting ingestion log");

            var events = IngestionLog.Read();

            // Each line shows the timestamp in round-trip format, a three-letter uppercase level
            // and the message; the parenthesised principal appears only when PrincipalId is
            // non-empty, and " for <id>" only when OnBehalfOfUserId is also non-empty, so
            // PrincipalId "u1", PrincipalName "ops" and no on-behalf id gives "... (u1 'ops')",
            // followed by any exception on the next line.
            var formatter = new ExpressionTemplate(
                "[{@t:o} {@l:u3}] {@m}{#if PrincipalId <> ''} ({PrincipalId} '{PrincipalName}'{#if OnBehalfOfUserId <> ''} for {OnBehalfOfUserId}{#end}){#end}\n{@x}");
        
            return Content("text/plain", async s =>
            {
                var writer = new StreamWriter(s);
                
                foreach (var ev in events)
                {
                    formatter.Format(ev, writer);
                }
                
                await writer.FlushAsync();
            });
        }

        [HttpGet, Route("cluster/metrics"), Demand(Permission.System)]
        public IActionResult ClusterMetrics()
        {
            // The request's abort token is passed so the metrics query is cancelled if the client
            // disconnects.
            var engineMetrics = _eventStore.Value.QueryMetrics(this.HttpContext.RequestAborted);
           
            // Four native storage counters are copied out by their key names into the response.
            return Json(new ClusterMetricsPart
            {
                ConnectionAccepted = engineMetrics.NativeStorageMetrics["NET_INCOMING_SOCKET_ACCEPTED"].Value,
                ConnectionInvalidKey = engineMetrics.NativeStorageMetrics["NET_INCOMING_NOT_ESTABLISHED_INVALID_KEY"].Value,
                ConnectionNotEstablished = engineMetrics.NativeStorageMetrics["NET_INCOMING_NOT_ESTABLISHED_ERR"].Value,
                ConnectionEstablished = engineMetrics.NativeStorageMetrics["NET_INCOMING_ESTABLISHED"].Value
            });
        }

        /// <summary>
        /// Hypermedia index for this controller, readable with Public permission; the
        /// {?rangeStart,rangeEnd,intervalSeconds} and {?initial} parts are URI-template query
        /// placeholders, and {measurement} matches the GetMetric route segment.
        /// </summary>
        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult DescribeResources()
        {
            var result = new ResourceGroup();
            result.Links.Add("Self", this.Qualify("/resources"));
            result.Links.Add("ServerMetrics", this.Qualify("/metrics"));
            result.Links.Add("Storage", this.Qualify("/storage{?rangeStart,rangeEnd,intervalSeconds}"));
            result.Links.Add("IngestionLog", this.Qualify("/ingestion"));
            result.Links.Add("ServerStatus", this.Qualify("/status{?initial}"));
            result.Links.Add("FullSystemReport", this.Qualify("/report"));
            result.Links.Add("Metric", this.Qualify("/metrics/{measurement}"));
            result.Links.Add("UsageTelemetry", this.Qualify("/usage-telemetry"));
            result.Links.Add("ClusterMetrics", this.Qualify("/cluster/metrics"));
            result.Links.Add("Columns", this.Qualify("/columns"));
            return Json(result);
        }

        [HttpPost, Route("usage-telemetry"), Demand(Permission.Read)]
        public async Task<IActionResult> RecordUserTelemetry()
        {
            var body = await ReadBodyAsync<UsageTelemetryEventPart>();

            // A missing or whitespace-only event name is rejected with 400 before any telemetry is
            // written.
            if (string.IsNullOrWhiteSpace(body.TelemetryEventName))
                throw new BadRequestException("Usage telemetry event is invalid.", HttpStatusCode.BadRequest);

            // When no salt is configured, a fresh 20-length nonce is generated for this call only,
            // so the salt passed along differs between calls in that case.
            _telemetry.Value.WriteUsageEvent(body, CurrentPrincipal.Id, _settings.Value.Current.UsageTelemetrySalt ?? Nonce.Generate(20));
            return Ok();
        }

        [HttpGet, Route("status"), Demand(Permission.Read)]
        public IActionResult GetServerStatus([FromServices] IEnumerable<ISystemStatusMessageProvider> providers)
        {
            // Only requests without initial=true call Usage30SPlus on the license tracker; the
            // first status request of a client can pass initial to skip it.
            var initial = DefaultedBoolQuery("initial");
            if (!initial)
            {
                _licenseStatus.Value.Usage30SPlus();
            }
            
            var messages = new List<StatusMessagePart>();

            // Providers that report no message are skipped; messages keep the providers'
            // enumeration order, and each level is sent as its enum name.
            foreach (var provider in providers)
            {
                if (provider.TryGetSystemStatusMessage(out var statusMessage))
                {
                    messages.Add(new StatusMessagePart { Level = statusMessage.Level.ToString(), Message = statusMessage.Message });
                }
            }

            var result = new ServerStatusPart { StatusMessages = messages.ToArray() };
            return Json(result);
        }

        [HttpGet, Route("metrics/{measurement}"), Demand(Permission.Project)]
        public IActionResult GetMetric(string measurement)
        {
            RateCounter counter;
            // Lower-casing with the invariant culture makes the match case-insensitive, so
            // "Input.ArrivedEvents" selects the same counter as "input.arrivedevents"; any other
            // name returns 404.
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
                case "input.latesamples":
                    counter = ServerMetrics.LateSamples.GetAggregator();
                    break;
                case "http.unauthorizedpayloads":
                    counter = ServerMetrics.UnauthorizedPayloads;
                    break;
                case "clusternode.bytessent":
                    counter = _clusterCounters.Value.BytesSent;
                    break;
                case "clusternode.bytesreceived":
                    counter = _clusterCounters.Value.BytesReceived;
                    break;
                case "storage.indexingtime":
                    counter = EngineMetrics.IndexingTimeMilliseconds;
                    break;
                case "storage.writetime":
                    counter = EngineMetrics.WriteTimeMilliseconds;
                    break;
                default:
                    return NotFound();
            }

            // Whatever counter was chosen, only its last-day histogram is returned, converted to
            // the API shape.
            return Json(counter.GetLastDayHistogram().ToApiType());
        }
        
        [HttpGet, Route("storage"), Demand(Permission.Project)]
        public IActionResult GetStorageConsumption(
            [FromQuery] int? intervalSeconds,
            [FromServices] EventStoreIndexer indexer)
        {
            // The store's full extent is used only to fill FullRange in the response; the
            // requested range comes from the query string.
            var bounds = _eventStore.Value.QueryStorageRange(this.HttpContext.RequestAborted);

            // Defaults to one day (86400 seconds) when intervalSeconds is absent; zero or negative
            // values fall through to the tick-interval check below, which rejects them whenever
            // the tick interval is positive.
            var interval = TimeSpan.FromSeconds(intervalSeconds ?? (int)TimeSpan.FromDays(1).TotalSeconds);
            
            var rangeStart = OptionalDateTimeQuery("rangeStart");
            var rangeEnd = OptionalDateTimeQuery("rangeEnd");

            // Lifted comparison on nullable DateTime is false if either side is null, so this
            // check applies only when both bounds are supplied.
            if (rangeEnd < rangeStart)
            {
                return BadRequest("The range start must be before or equal to the range end.");
            }

            var tickDuration = _eventStore.Value.QueryTickInterval(this.HttpContext.RequestAborted);
            
            // An interval shorter than one storage tick is refused, e.g. a 1800s interval against
            // a 3600s tick; longer intervals need not be whole multiples of the tick.
            if (interval < tickDuration)
            {
                return BadRequest($"The query interval {interval.TotalSeconds}s must be at least the storage tick interval {tickDuration.TotalSeconds}s.");
            }

            // Both supplied bounds must sit on tick boundaries; an omitted bound passes (see
            // IsStorageRangeAligned).
            if (!IsStorageRangeAligned(rangeStart, tickDuration) || !IsStorageRangeAligned(rangeEnd, tickDuration))
            {
                return BadRequest($"The range start and end must be aligned to the storage tick interval of {tickDuration.TotalSeconds}s.");
            }

            // Indexes are synchronised before the consumption query, with the same cancellation
            // token as the other store calls.
            indexer.SynchronizeIndexes(this.HttpContext.RequestAborted);

            // Keyed by interval start; several ticks can add bytes to the same interval, and their
            // shares are summed.
            var distribution = new Dictionary<DateTime, TickStorageConsumption>();
            
            foreach (var tickStorageConsumption in _eventStore.Value.QueryStorageConsumption(new DateTimeRangeBounds(rangeStart, rangeEnd), this.HttpContext.RequestAborted))
            {
                // With no rangeStart given, the first tick returned becomes the origin of the
                // interval grid; this runs before the IsEmpty skip, so an empty first tick still
                // anchors the grid.
                rangeStart ??= tickStorageConsumption.TickStart;

                // Empty ticks add nothing; the intervals they cover come out as zero rows when the
                // table is built.
                if (tickStorageConsumption.IsEmpty)
                    continue;
                
                foreach (var item in CoveredIntervals(rangeStart.Value, interval, tickStorageConsumption, tickDuration))
                {
                    if (distribution.TryGetValue(item.Start, out var existing))
                    {
                        distribution[item.Start] = existing.WithAdded(item.Value);
                    }
                    else
                    {
                        distribution[item.Start] = item.Value;
                    }
                }
            }

            // Without a rangeEnd, the range is closed one interval past the latest populated
            // interval start so that interval gets a row; if nothing was found, rangeEnd stays
            // null and the loop below adds no rows.
            if (rangeEnd == null && distribution.Count > 0)
            {
                rangeEnd = distribution.Keys.MaxBy(k => k) + interval;
            }

            var table = new List<object[]>();

            if (rangeStart != null)
            {
                // Walks the grid densely from rangeStart in interval steps, so every interval in
                // range gets a row whether or not it has data.
                for (var currentTick = rangeStart.Value; currentTick < rangeEnd; currentTick = currentTick + interval)
                {
                    if (distribution.TryGetValue(currentTick, out var storageConsumption))
                    {
                        table.Add(new object[]
                        {
                            currentTick,
                            storageConsumption.BufferedBytes, storageConsumption.UnindexedBytes, storageConsumption.IndexedBytes, storageConsumption.OutdatedBytes, storageConsumption.IndexBytes, storageConsumption.ColumnBufferBytes, storageConsumption.ColumnarBytes
                        });
                    }
                    else
                    {
                        // Zero row with the same eight-column shape as a populated row.
                        table.Add(new object[] { currentTick, 0, 0, 0, 0, 0, 0, 0 });
                    }
                }
            }

            // Read once so the Range and FullRange fallbacks use the same instant.
            var utcNow = DateTime.UtcNow;
            
            var result = new StorageConsumptionPart 
            { 
                IntervalSeconds = (uint)interval.TotalSeconds, 
                TickIntervalSeconds = (uint)tickDuration.TotalSeconds,
                Range = new DateTimeRangePart(
                    rangeStart ?? utcNow,
                    rangeEnd ?? utcNow),
                FullRange = new DateTimeRangePart(
                    bounds!.Start ?? utcNow,
                    bounds!.End ?? utcNow),
                Results = new RowsetPart 
                {
                    Columns = new[] 
                    {
                        new ColumnDescriptionPart("timestamp_start", ColumnType.DateTime),
                        new ColumnDescriptionPart("buffered_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("unindexed_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("indexed_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("outdated_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("index_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("column_buffer_bytes", ColumnType.Integer),
                        new ColumnDescriptionPart("columnar_bytes", ColumnType.Integer),
                    },
                    Rows = table.ToArray()
                }
            };
            
            return Json(result);
        }

        /// <summary>
        /// A bound is aligned when its tick count from DateTime's zero point divides evenly by the
        /// tick interval, e.g. with a one-hour tick 10:00 passes and 10:30 fails; a null bound
        /// counts as aligned.
        /// </summary>
        static bool IsStorageRangeAligned(DateTime? bound, TimeSpan tickInterval)
        {
            if (bound != null)
            {
                return bound.Value.Ticks % tickInterval.Ticks == 0;
            }

            return true;
        }
        
        /// <summary>
        /// Yields, for a single storage tick, each grid interval (anchored at rangeStart, width
        /// interval) that the tick overlaps, with every byte count scaled by the share of the tick
        /// inside that interval. Example: a one-hour tick starting 10:00, rangeStart 00:00 and a
        /// 90-minute interval give index 600/90 = 6, so the walk starts at 09:00; 09:00–10:30 takes
        /// 30 minutes (0.5 of the tick), 10:30–12:00 takes the other 0.5, and 12:00 is not before
        /// the tick end 11:00, so the walk stops.
        /// </summary>
        static IEnumerable<(DateTime Start, TickStorageConsumption Value)> CoveredIntervals(DateTime rangeStart, TimeSpan interval, TickStorageConsumption tickStorageConsumption, TimeSpan tickDuration)
        {
            var tickEnd = tickStorageConsumption.TickStart + tickDuration;

            // Integer division rounds down, landing on the grid interval that contains the tick
            // start; a tick starting at or before rangeStart begins at rangeStart itself.
            var currentInterval = rangeStart < tickStorageConsumption.TickStart
                ? (tickStorageConsumption.TickStart.Ticks - rangeStart.Ticks) / interval.Ticks
                : 0;
            
            var intervalStart = rangeStart + interval * currentInterval;

            while (intervalStart < tickEnd)
            {
                var intervalEnd = intervalStart + interval;

                // Overlap can be null when the two ranges do not intersect, and such intervals
                // yield nothing.
                var overlap = new DateTimeRangeBounds(intervalStart, intervalEnd).Overlap(new DateTimeRange(tickStorageConsumption.TickStart, tickEnd));
                if (overlap != null)
                {
                    var start = overlap.Value.Start;
                    var end = overlap.Value.End;
                    var overlapDuration = end - start;

                    // Dividing one TimeSpan by another gives a double fraction of the tick; the
                    // ulong casts below truncate, so 0.5 of 1001 bytes is 500 in each half and the
                    // pieces can sum slightly below the tick's total.
                    var proportionOfTick = (overlapDuration / tickDuration);

                    // TickStart is set to DateTime.MinValue because the interval start carried in
                    // the tuple, not this field, places the value in the distribution.
                    yield return (intervalStart, new TickStorageConsumption(DateTime.MinValue, 
                        (ulong)(proportionOfTick * tickStorageConsumption.BufferedBytes), 
                        (ulong)(proportionOfTick * tickStorageConsumption.UnindexedBytes), 
                        (ulong)(proportionOfTick * tickStorageConsumption.IndexedBytes),
                        (ulong)(proportionOfTick * tickStorageConsumption.OutdatedBytes), 
                        (ulong)(proportionOfTick * tickStorageConsumption.IndexBytes),
                        (ulong)(proportionOfTick * tickStorageConsumption.ColumnBufferBytes), 
                        (ulong)(proportionOfTick * tickStorageConsumption.ColumnarBytes)));
                }

                intervalStart = intervalEnd;
            }
        }

        /// <summary>
        /// Requires Organization permission; each column's count and size are cast to ulong for the
        /// response, and the query is cancelled if the client disconnects.
        /// </summary>
        [HttpGet, Route("columns"), Demand(Permission.Organization)]
        public IActionResult ColumnStoreStatistics()
        {
            var columns = new List<ColumnStatisticsPart>();
            
            foreach (var column in _eventStore.Value.QueryColumnStatistics(this.HttpContext.RequestAborted))
            {
                columns.Add(new ColumnStatisticsPart
                {
                    Name = column.Name,
                    Encoding = column.Encoding,
                    Count = (ulong)column.Count,
                    SizeBytes = (ulong)column.SizeBytes
                });
            }
            
            return Json(new ColumnStoreStatisticsPart
            {
                Columns = columns
            });
        }
    }
}
