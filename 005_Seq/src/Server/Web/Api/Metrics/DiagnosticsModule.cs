/*
 * Serves server diagnostics over HTTP under the module's base path: a link index, a one-shot
 * metrics snapshot, the ingestion log as plain text, and a list of status messages. Each service
 * is held lazily and is only built when a handler that needs it first reads Value, so the index
 * route resolves none of them. The status route passes one shared list through the cache, disk and
 * license checks in that order, and the returned array keeps that order. Only administrators get
 * in, except on the status and resources routes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Performance;
using Seq.Server.Features.Diagnostics;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Monitoring;
using Seq.Server.Features.Settings;
using Seq.Storage.Counters;
using Seq.Storage.Events;
using Seq.Workers;
using Serilog;

namespace Seq.Server.Web.Api.Metrics
{
    [UsedImplicitly]
    public class DiagnosticsModule : SeqNancyModule
    {
        /// <summary>
        /// Lazy wrappers defer building each service until a handler first touches Value, so a
        /// request that never needs the event store or license tracker does not create them.
        /// </summary>
        readonly Lazy<PerformanceData> _performanceData;
        readonly Lazy<IRawStorage> _eventStore;
        readonly Lazy<WorkerPool> _workerPool;
        readonly Lazy<SharedCounters> _sharedCounters;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;

        public DiagnosticsModule(
            Lazy<PerformanceData> performanceData,
            Lazy<IRawStorage> eventStore,
            Lazy<WorkerPool> workerPool,
            Lazy<SharedCounters> sharedCounters,
            Lazy<SystemSettings> settings,
            Lazy<LicenseStatusTracker> licenseStatus)
            : base("api/diagnostics")
        {
            _performanceData = performanceData;
            _eventStore = eventStore;
            _workerPool = workerPool;
            _sharedCounters = sharedCounters;
            _settings = settings;
            _licenseStatus = licenseStatus;

            // Route paths are relative to the base path given to the constructor above, so
            // "/metrics" answers at api/diagnostics/metrics.
            Get["/resources"] = _ => DescribeResources();
            Get["/metrics"] = _ => GetServerMetrics();
            Get["/ingestion"] = _ => GetIngestionLog();
            Get["/status"] = _ => GetServerStatus();
        }

        /// <summary>
        /// The exemption is a suffix match on the request path, so any path of this module ending
        /// in "/status" or "/resources" is open to every principal, while /metrics and /ingestion
        /// need an administrator.
        /// </summary>
        protected override bool IsAuthorized()
        {
            return CurrentPrincipal.IsAdministrator ||
                Request.Url.Path.EndsWith("/status")|| 
                Request.Url.Path.EndsWith("/resources");
        }

        /// <summary>
        /// Samples every source once for this request and folds the values into one entity with the
        /// fixed Id "metrics-current". The per-minute rates are read from shared counters, so they
        /// describe activity across the server rather than anything about this call.
        /// </summary>
        Response GetServerMetrics()
        {
            var workingSetBytes = _performanceData.Value.WorkingSetBytes;
            var uptime = _performanceData.Value.Uptime;

            var tpMetrics = _performanceData.Value.CurrentThreadPoolMetrics;

            // The sampler gets a logger whose source context is this module's type.
            var systemMemory = MemoryMonitor.SampleSystemMemoryUtilization(Log.ForContext<DiagnosticsModule>());

            var currentProcess = Process.GetCurrentProcess();

            var cacheMetrics = _eventStore.Value.GetCacheMetrics();

            var diskMetrics = _eventStore.Value.GetDiskMetrics();

            // Running workers are copied into API parts and materialized with ToList, so the
            // response holds a fixed snapshot taken at this moment rather than a deferred query.
            var running = _workerPool.Value.GetRunningWorkers()
                .Select(w => new RunningTaskPart
                {
                    Id = w.Id,
                    Description = w.Description,
                    StartedAtUtc = w.StartedAtUtc
                })
                .ToList();

            var metrics = new ServerMetricsEntity
            {
                Id = "metrics-current",
                EventStoreDaysRecorded = cacheMetrics.DaysRecorded,
                EventStoreDaysCached = cacheMetrics.DaysCached,
                EventStoreEventsCached = cacheMetrics.EventsCached,
                EventStoreFirstSegmentDateUtc = cacheMetrics.FirstSegmentDateUtc,
                EventStoreLastSegmentDateUtc = cacheMetrics.LastSegmentDateUtc,
                EventStoreDiskRemainingBytes = diskMetrics.SpaceRemainingBytes,
                EndpointInfluxPerMinute = _sharedCounters.Value.Influx.RatePerMinute,
                EndpointArrivalsPerMinute = _sharedCounters.Value.Arrivals.RatePerMinute,
                EndpointInvalidPayloadsPerMinute = _sharedCounters.Value.InvalidPayloads.RatePerMinute,
                EndpointUnauthorizedPayloadsPerMinute = _sharedCounters.Value.UnauthorizedPayloads.RatePerMinute,

                ProcessUptime = uptime,
                ProcessWorkingSetBytes = workingSetBytes,
                ProcessThreads = currentProcess.Threads.Count,
                ProcessThreadPoolUserThreadsAvailable = tpMetrics.AvailableUser,
                ProcessThreadPoolIocpThreadsAvailable = tpMetrics.AvailableIocp,
                SystemMemoryUtilization = systemMemory,
                RunningTasks = running,

                QueriesPerMinute = _sharedCounters.Value.DataStoreQueries.RatePerMinute,
                QueryCacheTimeSliceHitsPerMinute = _sharedCounters.Value.QueryCacheTimeSliceHits.RatePerMinute,
                QueryCacheInvalidationsPerMinute = _sharedCounters.Value.QueryCacheInvalidations.RatePerMinute,
            };

            // Self and Group links let a client move between this snapshot and the resource index.
            metrics.Links.Add("Self", new Link(ModulePath + "/metrics"));
            metrics.Links.Add("Group", new Link(ModulePath + "/resources"));

            return this.Json(metrics);
        }

        /// <summary>
        /// The log is read once when the handler runs, but text is only written when Nancy invokes
        /// the Contents delegate with the response stream. Each event becomes one line of
        /// "yyyy-MM-dd HH:mm:ss" timestamp and message, followed by its exception if present.
        /// </summary>
        Response GetIngestionLog()
        {
            var events = IngestionLog.Read();
            var formatter = new Serilog.Formatting.Display.MessageTemplateTextFormatter("{Timestamp:yyyy-MM-dd HH:mm:ss} {Message}{NewLine}{Exception}", null);

            return new Response
            {
                ContentType = "text/plain",
                Contents = s =>
                {
                    // Disposing the writer flushes its buffered text into the response stream;
                    // without the using block the last part of the log could never reach the
                    // client.
                    using (var writer = new StreamWriter(s))
                    {
                        foreach (var e in events)
                            formatter.Format(e, writer);
                    }
                }
            };
        }

        /// <summary>
        /// Builds the index of this module's routes; the ServerStatus link is a URI template whose
        /// optional initial parameter tells the client how to mark its first status request.
        /// </summary>
        Response DescribeResources()
        {
            var resources = new ResourceGroup();

            resources.Links.Add("Self", new Link(ModulePath + "/resources"));

            resources.Links.Add("ServerMetrics", new Link(ModulePath + "/metrics"));
            resources.Links.Add("IngestionLog", new Link(ModulePath + "/ingestion"));
            resources.Links.Add("ServerStatus", new Link(ModulePath + "/status{?initial}"));

            return this.Json(resources);
        }

        /// <summary>
        /// Unless DefaultedBoolQuery reports initial as true, the license tracker's Usage30SPlus is
        /// called before any checks run, so only non-initial status requests reach it.
        /// </summary>
        Response GetServerStatus()
        {
            if (!DefaultedBoolQuery("initial"))
            {
                _licenseStatus.Value.Usage30SPlus();
            }

            // Messages appear in the order the checks run: cache warm-up first, then disk, then
            // license.
            var messages = new List<StatusMessagePart>();
            GetCacheStatus(messages);
            GetDiskStatus(messages);
            GetLicenseStatus(messages);

            var status = new ServerStatusPart
            {
                StatusMessages = messages.ToArray()
            };

            return this.Json(status);
        }

        /// <summary>
        /// The two checks are independent, so a response can carry neither, either or both license
        /// messages.
        /// </summary>
        void GetLicenseStatus(List<StatusMessagePart> messages)
        {
            if (_licenseStatus.Value.IsValid && !_licenseStatus.Value.IsSupported)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Information",
                    Message = "The maintenance period on this Seq instance has expired. To continue receiving support and upgrades, please update the license."
                });
            }

            if (_licenseStatus.Value.MayBeOverused)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Warning",
                    Message = "The single-user license only permits one user to access Seq. To maintain compliance with Seq's terms of use, purchase an appropriate license or limit access to a single person. If this message is displayed in error, please contact the Seq support team for assistance."
                });
            }
        }

        /// <summary>
        /// Compares free bytes with the configured minimum and adds at most one message. With a
        /// minimum of 2 GiB: 1.5 GiB free gives the Error and returns early, 2.5 GiB gives the
        /// Warning, and 3 GiB or more gives nothing, since 3 GiB is not below 2 GiB + 1 GiB.
        /// </summary>
        void GetDiskStatus(List<StatusMessagePart> messages)
        {
            var disk = _eventStore.Value.GetDiskMetrics();
            if (disk.SpaceRemainingBytes < _settings.Value.Current.MinimumFreeStorageSpace)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Error",
                    Message = "The disk holding Seq event storage has insufficient space; arriving events will be dropped."
                });
                return;
            }

            // The added term is 1 GiB, 1,073,741,824 bytes; the L suffixes make the product a
            // long.
            if (disk.SpaceRemainingBytes < (_settings.Value.Current.MinimumFreeStorageSpace + 1*1024L*1024L*1024L))
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Warning",
                    Message = "Less than 1GB remains on the disk holding Seq event storage before arriving events will be dropped."
                });
            }
        }

        /// <summary>
        /// Adds a Warning only while the event store's cache reports it is warming up; otherwise
        /// this check contributes nothing.
        /// </summary>
        void GetCacheStatus(List<StatusMessagePart> messages)
        {
            var cache = _eventStore.Value.GetCacheMetrics();
            if (cache.IsWarmingUp)
            {
                messages.Add(new StatusMessagePart
                {
                    Level = "Warning",
                    Message = "The server is warming up after a recent restart. Query performance may be reduced until events have been loaded into the internal memory cache."
                });
            }
        }
    }
}
