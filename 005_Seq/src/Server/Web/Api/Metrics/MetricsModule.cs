/*
 * Exposes two read-only JSON endpoints under api/metrics: a resource group that links to the
 * current snapshot, and the snapshot itself. A snapshot gathers several sources into one
 * MetricsEntity: process figures from PerformanceData, system memory utilization from
 * MemoryMonitor, cache and disk state from EventStore, per-minute endpoint rates from
 * SharedCounters, and the running workers of WorkerPool. The services are held as Lazy values, so
 * each is resolved only when a request first reads it. Each request builds a fresh entity, and
 * nothing is kept between calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Nancy.ErrorHandling;
using Seq.Api.Model;
using Seq.Api.Model.Metrics;
using Seq.Performance;
using Seq.Server.Features.Monitoring;
using Seq.Server.Web.Diagnostics;
using Seq.Storage;
using Seq.Storage.Counters;
using Seq.Storage.Events;
using Seq.Workers;
using Serilog;

namespace Seq.Server.Web.Api.Metrics
{
    public class MetricsModule : SeqNancyModule
    {
        readonly Lazy<PerformanceData> _performanceData;
        readonly Lazy<EventStore> _eventStore;
        readonly Lazy<WorkerPool> _workerPool;
        readonly Lazy<SharedCounters> _sharedCounters;

        public MetricsModule(
            Lazy<PerformanceData> performanceData,
            Lazy<EventStore> eventStore,
            Lazy<WorkerPool> workerPool,
            Lazy<SharedCounters> sharedCounters) : base("api/metrics")
        {
            _performanceData = performanceData;
            _eventStore = eventStore;
            _workerPool = workerPool;
            _sharedCounters = sharedCounters;

            // The resources endpoint and the current endpoint link to each other, so a client can
            // start from either one.
            Get["/resources"] = _ => DescribeResources();
            Get["/current"] = _ => GetCurrentMetrics();
        }

        Nancy.Response GetCurrentMetrics()
        {
            // Working set, uptime and thread pool figures come from PerformanceData as it last
            // collected them, not from a fresh sample of the process.
            var memoryUsed = _performanceData.Value.CollectedWorkingSetBytes;
            var uptime = _performanceData.Value.Uptime;
            var threads = _performanceData.Value.CurrentThreadPoolMetrics;

            // System-wide memory is sampled at request time, and the sampler gets a logger scoped
            // to this module.
            var systemUtilization = MemoryMonitor.SampleSystemMemoryUtilization(Log.ForContext<MetricsModule>());

            // Used only for the live thread count below; the working set comes from
            // PerformanceData instead.
            var currentProcess = Process.GetCurrentProcess();

            var cacheState = _eventStore.Value.GetCacheMetrics();
            var diskState = _eventStore.Value.GetDiskMetrics();

            // Workers are projected into plain parts and materialized with ToList, so the entity
            // holds a fixed list rather than a deferred query over the pool.
            var runningTasks = _workerPool.Value.GetRunningWorkers()
                .Select(w => new RunningTaskPart
                {
                    Id = w.Id,
                    Description = w.Description,
                    StartedAtUtc = w.StartedAtUtc,
                })
                .ToList();

            var entity = new MetricsEntity
            {
                Id = "metrics-current",
            };
            // ModulePath prefixes both links, so they follow the api/metrics base path given to
            // the constructor.
            entity.Links.Add("Self", new Link(ModulePath + "/current", true));
            entity.Links.Add("Group", new Link(ModulePath + "/resources", true));

            entity.EventStoreDaysRecorded = cacheState.DaysRecorded;
            entity.EventStoreDaysCached = cacheState.DaysCached;
            entity.EventStoreEventsCached = cacheState.EventsCached;
            entity.EventStoreFirstSegmentDateUtc = cacheState.FirstSegmentDateUtc;
            entity.EventStoreLastSegmentDateUtc = cacheState.LastSegmentDateUtc;

            entity.EventStoreDiskRemainingBytes = diskState.SpaceRemainingBytes;

            // Each endpoint counter is read as a per-minute rate at the moment of the request.
            entity.EndpointInfluxPerMinute = _sharedCounters.Value.Influx.RatePerMinute;
            entity.EndpointArrivalsPerMinute = _sharedCounters.Value.Arrivals.RatePerMinute;
            entity.EndpointInvalidPayloadsPerMinute = _sharedCounters.Value.InvalidPayloads.RatePerMinute;
            entity.EndpointUnauthorizedPayloadsPerMinute = _sharedCounters.Value.UnauthorizedPayloads.RatePerMinute;

            entity.ProcessUptime = uptime;
            entity.ProcessWorkingSetBytes = memoryUsed;
            entity.ProcessThreads = currentProcess.Threads.Count;
            entity.ProcessThreadPoolUserThreadsAvailable = threads.AvailableUser;
            entity.ProcessThreadPoolIocpThreadsAvailable = threads.AvailableIocp;

            entity.SystemMemoryUtilization = systemUtilization;

            entity.RunningTasks = runningTasks;

            return Json(entity);
        }

        /// <summary>
        /// Returns a group with no data of its own: only a Self link and a link to the current
        /// snapshot.
        /// </summary>
        Nancy.Response DescribeResources()
        {
            var entity = new ResourceGroup();
            entity.Links.Add("Self", new Link(ModulePath + "/resources", true));
            entity.Links.Add("Current", new Link(ModulePath + "/current", true));
            return Json(entity);
        }
    }
}
