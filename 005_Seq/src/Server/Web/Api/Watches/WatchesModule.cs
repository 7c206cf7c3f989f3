/*
 * Serves the HTTP API for watches: the base entity module handles listing, creation, update and
 * removal, and this class adds a reset route and a time-series data route. Creating a watch also
 * creates a bookmark at the newest stored event and a hosted app instance whose filter combines
 * the owner's view filter with the watch's own filter. Updates and resets go through the app
 * runner's Reload, with the document change made inside the callback passed to it. After creation,
 * history is built and the app instance is loaded; on removal, the app is unloaded and its storage
 * deleted. Access is not checked at module level, so each route and conversion calls
 * EnforceVisibilityOf, which limits non-administrators to their own watches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.Watches;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Data.Documents.Watches;
using Seq.Server.Features.AppStorage;
using Seq.Server.Features.Filtering;
using Seq.Server.Features.Runner;
using Seq.Server.Features.Watches;
using Seq.Server.Web.Api.Shared;
using Seq.Storage.Events;
using Seq.Workers;

namespace Seq.Server.Web.Api.Watches
{
    public class WatchesModule : EntityResourceModule<WatchEntity, Watch>
    {
        /// <summary>
        /// Every dependency is held as Lazy&lt;T&gt;, so it is only resolved when a route first
        /// reads its Value.
        /// </summary>
        readonly Lazy<IAppRunner> _appRunner;
        readonly Lazy<IEventStore> _eventStore;
        readonly Lazy<IWatchDataAggregator> _aggregator;
        readonly Lazy<IWatchHistoryBuilder> _historyBuilder;
        readonly Lazy<WorkerPool> _workerPool;
        readonly Lazy<IAppData> _appData;

        public WatchesModule(Lazy<IAppRunner> appRunner, Lazy<IEventStore> eventStore, Lazy<IWatchDataAggregator> aggregator, Lazy<IWatchHistoryBuilder> historyBuilder, Lazy<WorkerPool> workerPool, Lazy<IAppData> appData)
        {
            _appRunner = appRunner;
            _eventStore = eventStore;
            _aggregator = aggregator;
            _historyBuilder = historyBuilder;
            _workerPool = workerPool;
            _appData = appData;
            // These two routes sit beside the routes supplied by the base module; p.id is the
            // dynamic route parameter passed through as the watch ID.
            Post["/{id}/reset"] = p => Reset(p.id);
            Get["/{id}/data"] = p => GetData(p.id);
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();

            // The base "Items" link is dropped and re-added as a URI template, so clients see that
            // the ownerId query parameter is available.
            group.Links.Remove("Items");
            group.Links.Add("Items", Qualify("/{?ownerId}"));
            return group;
        }

        protected override IEnumerable<Watch> Items()
        {
            var all = base.Items();

            string ownerId = Request.Query.ownerId;
            
            // This runs before any filtering, so a non-administrator only gets this far by passing
            // their own ID; an administrator with no ownerId gets every watch.
            EnforceVisibilityOf(ownerId);

            if (!string.IsNullOrEmpty(ownerId))
            {
                RequireId("user", ownerId);
                all = all.Where(f => f.OwnerId == ownerId);
            }

            return all.OrderBy(r => r.Description);
        }

        /// <summary>
        /// Administrators pass for any ownerId. Anyone else gets 403 Forbidden, raised through
        /// BadRequestException, if ownerId is null or empty or differs from their own principal ID.
        /// </summary>
        void EnforceVisibilityOf(string ownerId)
        {
            if (!CurrentPrincipal.IsAdministrator)
            {
                if (string.IsNullOrEmpty(ownerId))
                    throw new BadRequestException(
                        "An ownerId must be specified unless requested by an administrator",
                        HttpStatusCode.Forbidden);

                if (ownerId != CurrentPrincipal.Id)
                    throw new BadRequestException("Only watches that you own can be retrieved.",
                        HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// An unknown ID gives 400 from LoadWatch before any ownership check. Otherwise the count
        /// is zeroed and the reset time stamped inside the Reload callback, and the route returns
        /// 200.
        /// </summary>
        Response Reset(string watchId)
        {
            var watch = LoadWatch(watchId);
            EnforceVisibilityOf(watch.OwnerId);

            _appRunner.Value.Reload(watch.AppInstanceId, () =>
            {
                watch.CountSinceReset = 0;
                watch.ResetAtUtc = DateTime.UtcNow;

                DocumentSession.Update(watch);
            });

            return HttpStatusCode.OK;
        }

        Watch LoadWatch(string watchId)
        {
            Watch watch;
            if (!DocumentSession.TryLoad(watchId, out watch))
                throw new BadRequestException(
                    "No watch was found with ID " + watchId, HttpStatusCode.BadRequest);
            return watch;
        }

        /// <summary>
        /// IDs for the watch, app and bookmark are all drawn up front because they point at each
        /// other: the app's settings carry the watch ID, and the watch carries the app ID.
        /// </summary>
        protected override Watch ToNewDocument(WatchEntity entity)
        {
            EnforceVisibilityOf(entity.OwnerId);

            var bookmark = new Bookmark
            {
                Id = DocumentSession.NewId<Bookmark>()
            };

            // Reading backward and taking the first result gives the newest event, so the bookmark
            // starts the app after existing events; on an empty store the bookmark keeps no event
            // key.
            var lastEvent = _eventStore.Value.Get(new StorageRange { Direction = TraversalDirection.Backward }).FirstOrDefault();
            if (lastEvent != null)
                bookmark.LastReadEventKey = lastEvent.Key;

            var watchId = DocumentSession.NewId<Watch>();

            var app = new AppInstance("Watch: " + entity.Description, "hostedapp-watches")
            {
                Id = DocumentSession.NewId<AppInstance>(),
                BookmarkId = bookmark.Id,
                SignalIds = entity.SignalIds,
                Settings =
                {
                    {"WatchId", watchId},
                }
            };

            var watch = new Watch(entity.OwnerId, entity.Description, app.Id)
            {
                Id = watchId,
                SignalIds = entity.SignalIds?.ToList() ?? new List<string>()
            };

            // The owner's view filter, if any, goes into the combined app filter first, so the app
            // only sees events that the owner's view also passes.
            var editingUser = DocumentSession.Load<User>(watch.OwnerId);

            var appFilter = new CombinedFilterBuilder();

            if (editingUser.ViewFilter != null)
                appFilter.Add(editingUser.ViewFilter.Filter);

            // A missing or whitespace-only filter is ignored, which leaves SignalFilter null and
            // the app filtered by the view filter alone.
            if (entity.Filter != null && !string.IsNullOrWhiteSpace(entity.Filter.Filter))
            {
                watch.SignalFilter = entity.Filter.ToDocument();
                appFilter.Add(entity.Filter.Filter);
            }

            app.Filter = appFilter.Build();

            // Description and display style are applied through the same path as updates. Only the
            // bookmark and app are stored here; the watch is returned to the caller.
            ToExistingDocument(entity, watch);
            DocumentSession.Store(bookmark.Id, bookmark);
            DocumentSession.Store(app.Id, app);

            return watch;
        }

        protected override void ToExistingDocument(WatchEntity entity, Watch document)
        {
            EnforceVisibilityOf(document.OwnerId);
            
            document.Description = entity.Description;

            // A blank DisplayStyle falls back to Counter. Any other text must parse as a
            // WatchDisplayStyle name with exact case, or the request fails with 400.
            var style = WatchDisplayStyle.Counter;
            if (!string.IsNullOrWhiteSpace(entity.DisplayStyle) && !Enum.TryParse(entity.DisplayStyle, out style))
                throw new BadRequestException("Unrecognised display style", HttpStatusCode.BadRequest);

            document.DisplayStyle = style;
        }

        protected override WatchEntity ToEntity(Watch document)
        {
            // This check runs for every document converted, so a listing fails with 403 if it
            // would expose another user's watch to a non-administrator.
            EnforceVisibilityOf(document.OwnerId);

            var entity = base.ToEntity(document);
            if (document.SignalFilter != null)
                entity.Filter = document.SignalFilter.ToEntity();
            entity.SignalIds = document.SignalIds.ToList();
            entity.Description = document.Description;
            entity.CountSinceReset = document.CountSinceReset;
            entity.ResetAtUtc = document.ResetAtUtc;
            entity.DisplayStyle = document.DisplayStyle.ToString();
            entity.OwnerId = document.OwnerId;

            entity.Links.Add("Reset", Qualify("/" + entity.Id + "/reset"));
            // The Data link is a URI template that advertises the optional last, resolution and
            // tzoffset parameters read by GetData.
            entity.Links.Add("Data", Qualify("/" + entity.Id + "/data{?last,resolution,tzoffset}"));

            return entity;
        }

        protected override void OnCreated(Watch instance)
        {
            // A non-null start point means older events still need processing. That work runs on
            // the worker pool with its cancellation token, and any failure is logged rather than
            // rethrown.
            var startFrom = _historyBuilder.Value.BuildVolatileHistory(instance);

            if (startFrom != null)
            {
                _workerPool.Value.Run("Build history for watch: " + instance.Description, cancel =>
                {
                    try
                    {
                        _historyBuilder.Value.BuildCompleteHistory(cancel, instance, startFrom.Value);
                        Log.Debug("History built for {WatchId}", instance.Id);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed building history for {WatchId}", instance.Id);
                    }
                });
            }

            // The app instance is loaded straight away, without waiting for the background history
            // job to finish.
            _appRunner.Value.Load(instance.AppInstanceId);
        }

        protected override Response Update(string id)
        {
            var watch = LoadWatch(id);
            EnforceVisibilityOf(watch.OwnerId);

            Response response = null;
            // The base update runs inside the Reload callback, and its response is captured
            // through the closure and returned.
            _appRunner.Value.Reload(watch.AppInstanceId, () => response = base.Update(id));
            return response;
        }

        /// <summary>
        /// Failures while unloading the app or removing its storage are logged and swallowed, so no
        /// exception leaves this hook.
        /// </summary>
        protected override void OnRemoving(Watch instance)
        {
            try
            {
                _appRunner.Value.Unload(instance.AppInstanceId);

                var app = DocumentSession.Load<AppInstance>(instance.AppInstanceId);

                _appData.Value.RemoveStorage(app);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed unloading {WatchId}", instance.Id);
            }
        }

        protected override bool IsAuthorized()
        {
            // Returning true lets every request reach its route; protection comes from the
            // EnforceVisibilityOf calls in each handler.
            return true; // individual permissions checked in specific routes
        }

        Response GetData(string watchId)
        {
            string last = Request.Query.last;
            string resolution = Request.Query.resolution;
            string utcOffset = Request.Query.tzoffset;

            Watch watch;
            if (!DocumentSession.TryLoad(watchId, out watch))
                throw new BadRequestException("No watch was found with ID " + watchId, HttpStatusCode.BadRequest);

            EnforceVisibilityOf(watch.OwnerId);

            TimeSliceDuration range;
            TimeSliceDuration bin;

            // With no last parameter, the data covers a week in daily bins. If last is given
            // without resolution, a single bin the size of the range is used: last=Month gives
            // monthly bins.
            if (string.IsNullOrWhiteSpace(last))
            {
                range = TimeSliceDuration.Week;
                bin = TimeSliceDuration.Day;
            }
            else
            {
                range = RequireEnum<TimeSliceDuration>(last);

                bin = string.IsNullOrWhiteSpace(resolution) ? 
                    range : 
                    RequireEnum<TimeSliceDuration>(resolution);
            }
         
            // tzoffset is a signed count of minutes from UTC; non-numeric text makes int.Parse
            // throw.
            var offset = string.IsNullOrWhiteSpace(utcOffset) ? 
                TimeSpan.Zero : 
                TimeSpan.FromMinutes(int.Parse(utcOffset));

            var now = DateTime.UtcNow;

            DateTime fromDate;
            // Only Day, Week, Month and Year are accepted as ranges, counted back from now in UTC;
            // any other value returns 400.
            switch (range)
            {
                case TimeSliceDuration.Day:
                    fromDate = now.AddDays(-1);
                    break;
                case TimeSliceDuration.Week:
                    fromDate = now.AddDays(-7);
                    break;
                case TimeSliceDuration.Month:
                    fromDate = now.AddMonths(-1);
                    break;
                case TimeSliceDuration.Year:
                    fromDate = now.AddYears(-1);
                    break;
                default:
                    return BadRequest($"Unsupported range specification '{range}'");
            }

            // fromDate is UTC, so the offset starts at zero; ToOffset moves it into the client's
            // zone. For example, 03:30 UTC with tzoffset=-300 becomes 22:30 the previous day at
            // -05:00.
            var offsetStart = new DateTimeOffset(fromDate);
            var offsetStartDate = offsetStart.ToOffset(offset);

            DateTimeOffset alignedStartWindow;
            // Truncation happens in the client's zone, so the window starts at local midnight (or
            // the local hour), not UTC midnight.
            if (range > TimeSliceDuration.Hour) // align on dates
            {
                alignedStartWindow = new DateTimeOffset(
                    offsetStartDate.Year, offsetStartDate.Month, offsetStartDate.Day,
                    0, 0, 0,
                    0,
                    offsetStartDate.Offset);
            }
            else // align on hours
            {
                alignedStartWindow = new DateTimeOffset(
                    offsetStartDate.Year, offsetStartDate.Month, offsetStartDate.Day,
                    offsetStartDate.Hour, 0, 0,
                    0,
                    offsetStartDate.Offset);
            }

            Func<DateTimeOffset, DateTimeOffset> binAddFunc;
            // Each resolution snaps the start back to its own boundary and supplies the step that
            // advances one bin. The first bin can therefore begin earlier than the requested
            // range.
            switch (bin)
            {
                case TimeSliceDuration.Hour:
                    binAddFunc = d => d.AddHours(1);
                    break;
                case TimeSliceDuration.Day:
                    alignedStartWindow = new DateTimeOffset(
                        alignedStartWindow.Year, alignedStartWindow.Month, alignedStartWindow.Day,
                        0, 0, 0,
                        0,
                        alignedStartWindow.Offset);

                    binAddFunc = d => d.AddDays(1);
                    break;
                case TimeSliceDuration.Week:
                    // take us to Sunday

                    alignedStartWindow = new DateTimeOffset(
                        alignedStartWindow.Year, alignedStartWindow.Month, alignedStartWindow.Day,
                        0, 0, 0,
                        0,
                        alignedStartWindow.Offset);
                    // This walks back at most six days. For example, a Wednesday start moves back
                    // three days to Sunday.
                    while (alignedStartWindow.DayOfWeek != DayOfWeek.Sunday)
                        alignedStartWindow = alignedStartWindow.AddDays(-1);

                    binAddFunc = d => d.AddDays(7);
                    break;
                case TimeSliceDuration.Month:
                    alignedStartWindow = new DateTimeOffset(
                        alignedStartWindow.Year, alignedStartWindow.Month, 1,
                        0, 0, 0,
                        0,
                        alignedStartWindow.Offset);
                    binAddFunc = d => d.AddMonths(1);
                    break;
                case TimeSliceDuration.Year:
                    alignedStartWindow = new DateTimeOffset(
                        alignedStartWindow.Year, 1, 1,
                        0, 0, 0,
                        0,
                        alignedStartWindow.Offset);
                    binAddFunc = d => d.AddYears(1);
                    break;
                default:
                    return BadRequest($"Unsupported resolution specification '{bin}'");
            }

            // The aggregator receives the aligned start, the bin step and the current UTC time as
            // the end of the series.
            var points = _aggregator.Value.Aggregate(watch, alignedStartWindow, binAddFunc, now);

            return this.Json(new DataRangePart
            {
                Points = points.Select(t => new DataPointPart
                {
                    SliceStartUtc = DateTime.SpecifyKind(t.Item1, DateTimeKind.Utc),
                    Value = t.Item2
                }).ToList()
            }, false);
        }
    }
}
