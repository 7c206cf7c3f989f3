/*
 * Serves read-only server diagnostics under api/diagnostics. The routes return a links listing, a
 * JSON snapshot of process, storage, endpoint and query metrics, plain-text downloads of the
 * ingestion log and of a full system report, and a list of status messages. Dependencies are held
 * as Lazy values and resolved only by the routes that use them. SetNoCache is added to the After
 * pipeline, so it runs for every route here. The status route passes one list through the cache,
 * disk and license checks in that order. Only status and resources are open to non-administrators.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Flare.Events;
using Flare.Diagnostics.Memory;
using Flare.Diagnostics.Reporting;
using Nancy;
using Nancy.Responses;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Server.Features.Diagnostics;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Settings;
using Flare.Workers;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Parsing;

namespace Seq.Server.Web.Api
{
    class DiagnosticsModule : SeqNancyModule
    {
        readonly Lazy<PerformanceData> _performanceData;
        readonly Lazy<IRawStorage> _eventStore;
        readonly Lazy<WorkerPool> _workerPool;
        readonly Lazy<SharedPerformanceCounters> _sharedCounters;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<DiagnosticReportCollector> _reportCollector;

        public DiagnosticsModule(
            Lazy<PerformanceData> performanceData,
            Lazy<IRawStorage> eventStore,
            Lazy<WorkerPool> workerPool,
            Lazy<SharedPerformanceCounters> sharedCounters,
            Lazy<SystemSettings> settings,
            Lazy<LicenseStatusTracker> licenseStatus,
            Lazy<DiagnosticReportCollector> reportCollector) :
            base("api/diagnostics")
        {
            _performanceData = performanceData;
            _eventStore = eventStore;
            _workerPool = workerPool;
            _sharedCounters = sharedCounters;
            _settings = settings;
            _licenseStatus = licenseStatus;
            _reportCollector = reportCollector;

            // Each route maps to one handler below, and IsAuthorized decides per request which of
            // them a non-administrator may reach.
            Get["/resources"] = _ => DescribeResources();
            Get["/metrics"] = _ => GetServerMetrics();
            Get["/ingestion"] = _ => GetIngestionLog();
            Get["/status"] = _ => GetServerStatus();
            Get["/report"] = _ => GetFullSystemReport();

            // This runs after every route handler in the module, so all five responses go through
            // SetNoCache.
            After.AddItemToEndOfPipeline(SetNoCache);
        }

        protected override bool IsAuthorized()
        {
            // Administrators reach every route. Anyone else is allowed only when the path ends in
            // /status or /resources, so metrics, the ingestion log and the report stay
            // administrator-only.
            return CurrentPrincipal.IsAdministrator || Request.Url.Path.EndsWith("/status") || Request.Url.Path.EndsWith("/resources");
        }

        Response GetServerMetrics()
        {
            var workingSetBytes = _performanceData.Value.WorkingSetBytes;
            var uptime = _performanceData.Value.Uptime;
            var threadPoolMetrics = _performanceData.Value.CurrentThreadPoolMetrics;
            // System memory is sampled fresh on each call, with a logger scoped to this module.
            var systemMemoryUtilization = MemoryMonitor.SampleSystemMemoryUtilization(Log.ForContext<DiagnosticsModule>());

            var process = Process.GetCurrentProcess();
            var eventStoreMetrics = _eventStore.Value.GetMetrics();
            // Running workers are copied into new RunningTaskPart objects, so the response holds a
            // snapshot of their id, description and start time.
            var runningTasks = _workerPool.Value.GetRunningWorkers().Select(w => new RunningTaskPart { Id = w.Id, Description = w.Description, StartedAtUtc = w.StartedAtUtc }).ToList();
            // The fixed id and the Self and Group links make the snapshot addressable like other
            // resources, and Group points back at the resources listing.
            var metricsEntity = new ServerMetricsEntity
            {
                Id = "metrics-current",
                Links = { { "Self", new Link(ModulePath + "/metrics", relativeToRoot: true) }, { "Group", new Link(ModulePath + "/resources", relativeToRoot: true) } },
                EventStoreDaysCached = eventStoreMetrics.DaysCached,
                EventStoreEventsCached = eventStoreMetrics.EventsCached,
                EventStoreFirstExtentRangeStartUtc = eventStoreMetrics.FirstExtentRangeStartUtc,
                EventStoreLastExtentRangeEndUtc = eventStoreMetrics.LastExtentRangeEndUtc,
                EventStoreDiskRemainingBytes = eventStoreMetrics.SpaceRemainingBytes,
                EndpointInfluxPerMinute = _sharedCounters.Value.Influx.RatePerMinute,
                EndpointIngestedBytesPerMinute = _sharedCounters.Value.IngestedBytes.LongRatePerMinute,
                EndpointArrivalsPerMinute = _sharedCounters.Value.Arrivals.RatePerMinute,
                EndpointInvalidPayloadsPerMinute = _sharedCounters.Value.InvalidPayloads.RatePerMinute,
                EndpointUnauthorizedPayloadsPerMinute = _sharedCounters.Value.UnauthorizedPayloads.RatePerMinute,
                ProcessUptime = uptime,
                ProcessWorkingSetBytes = workingSetBytes,
                ProcessThreads = process.Threads.Count,
                ProcessThreadPoolUserThreadsAvailable = threadPoolMetrics.AvailableUser,
                ProcessThreadPoolIocpThreadsAvailable = threadPoolMetrics.AvailableIocp,
                SystemMemoryUtilization = systemMemoryUtilization,
                RunningTasks = runningTasks,
                QueriesPerMinute = _sharedCounters.Value.DataStoreQueries.RatePerMinute,
                QueryCacheTimeSliceHitsPerMinute = _sharedCounters.Value.QueryCacheTimeSliceHits.RatePerMinute,
                QueryCacheInvalidationsPerMinute = _sharedCounters.Value.QueryCacheInvalidations.RatePerMinute,
                DocumentStoreActiveSessions = Draritro.DraritroSession.ActiveSessions
            };
            return Json(metricsEntity);
        }

        Response GetFullSystemReport()
        {
            // The report is written only when the response body is streamed. Disposing the
            // StreamWriter flushes it and also closes the response stream.
            return new Response
            {
                ContentType = "text/plain",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s))
                        _reportCollector.Value.CollectDiagnosticReport(writer);
                },
                Headers = { { "Content-Disposition", $"attachment; filename=seq-diagnostics-{DateTime.UtcNow.Ticks:x}.txt" } }
            };
        }

        Response GetIngestionLog()
        {
            // The log is read when the route runs, before the response is returned. Only the
            // formatting into the body is deferred until streaming.
            var renderings = IngestionLog.Read();
            // Each rendering becomes a timestamp and message, then a new line and any exception.
            // The null argument means no format provider is supplied.
            var output = new MessageTemplateTextFormatter("{Timestamp:yyyy-MM-dd HH:mm:ss} {Message}{NewLine}{Exception}", null);
            return new Response
            {
                ContentType = "text/plain",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s))
                    {
                        foreach (var rendering in renderings)
                            output.Format(rendering, writer);
                    }
                }
            };
        }

        Response DescribeResources()
        {
            var resourceGroup = new ResourceGroup
            {
                Links =
                {
                    { "Self", new Link(ModulePath + "/resources", relativeToRoot: true) },
                    { "ServerMetrics", new Link(ModulePath + "/metrics", relativeToRoot: true) },
                    { "IngestionLog", new Link(ModulePath + "/ingestion", relativeToRoot: true) },
                    { "ServerStatus", new Link(ModulePath + "/status{?initial}", relativeToRoot: true) },
                    { "FullSystemReport", new Link(ModulePath + "/report", relativeToRoot: true) }
                }
            };

            return Json(resourceGroup);
        }

        Response GetServerStatus()
        {
            // Each status request calls Usage30SPlus on the license tracker unless its initial
            // flag is set, so a request with initial=true skips that call.
            if (!DefaultedBoolQuery("initial"))
                _licenseStatus.Value.Usage30SPlus();

            var messages = new List<StatusMessagePart>();
            
            // One metrics read feeds both the cache check and the disk check.
            var eventStoreMetrics = _eventStore.Value.GetMetrics();

            GetCacheStatus(eventStoreMetrics, messages);
            GetDiskStatus(eventStoreMetrics, messages);
            GetLicenseStatus(messages);

            // When no check adds a message, the array is empty and the client receives no status
            // messages.
            var status = new ServerStatusPart
            {
                StatusMessages = messages.ToArray()
            };

            return Json(status);
        }

        void GetLicenseStatus(List<StatusMessagePart> messages)
        {
            // The maintenance message appears only for a valid license that is no longer
            // supported; an invalid license produces nothing here.
            if (_licenseStatus.Value.IsValid &&
                !_licenseStatus.Value.IsSupported)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Information",
                    Message = "The maintenance period on this Seq instance has expired. To continue receiving support and upgrades, please update the license."
                });
            }
            // This is checked independently of the first condition, so both license messages can
            // appear together.
            if (_licenseStatus.Value.MayBeOverused)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Warning",
                    Message = "The single-user license only permits one user to access Seq. To maintain compliance with Seq's terms of use, purchase an appropriate license or limit access to a single person. If this message is displayed in error, please contact the Seq support team for assistance."
                });
            }
        }

        void GetDiskStatus(EventStoreMetrics eventStoreMetrics, List<StatusMessagePart> messages)
        {
            // Remaining space is compared against two bands: below the configured minimum is an
            // error, and within 1 GB (1024 * 1024 * 1024 bytes) above it is a warning. With a 2 GB
            // minimum, 1.5 GB remaining gives the error, 2.5 GB gives the warning, and 3 GB or
            // more gives nothing.
            if (eventStoreMetrics.SpaceRemainingBytes <
                _settings.Value.Current.MinimumFreeStorageSpace)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Error",
                    Message = "The disk holding Seq event storage has insufficient space; arriving events will be dropped."
                });
            }
            else if (eventStoreMetrics.SpaceRemainingBytes <
                (_settings.Value.Current.MinimumFreeStorageSpace + 1024 * 1024 * 1024))
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Warning",
                    Message = "Less than 1GB remains on the disk holding Seq event storage before arriving events will be dropped."
                });
            }
        }

        void GetCacheStatus(EventStoreMetrics cacheMetrics, List<StatusMessagePart> messages)
        {
            // Only the warm-up state is reported; a warm cache adds no message.
            if (cacheMetrics.IsWarmingUp)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Warning",
                    Message = "The server is warming up after a recent restart. Query performance may be reduced while caches are being populated."
                });
            }
        }
    }
}
