/*
 * Rebuilds a watch's per-time-slice event counts by reading the events that match its app
 * instance's signals and filter. Reading starts either at an explicit event key or just after the
 * app's bookmark. Events are read forward and grouped into TimeSlice documents. A slice is stored
 * when the next event falls outside it, and the last one is stored once more at the end. A
 * volatile build stops after two slices and returns the key to resume from. A complete build runs
 * until the events run out or cancellation is requested.
 */
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Watches;
using Seq.Storage.Events;
using Seq.Storage.Queries;
using System;
using System.Linq;
using System.Threading;
using Draritro;
using Serilog;
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Features.Filtering;
using Seq.Storage.Structured;

namespace Seq.Server.Features.Watches
{
    public class WatchHistoryBuilder : IWatchHistoryBuilder
    {
        readonly DraritroDB _draritro;
        readonly IEventStore _eventStore;

        public WatchHistoryBuilder(DraritroDB draritro, IEventStore eventStore)
        {
            _draritro = draritro;
            _eventStore = eventStore;
        }

        /// <summary>
        /// Limited to two slices and not cancellable. Returns the key of the first event that would
        /// have started a third slice, or null if the range ended first.
        /// </summary>
        public Guid? BuildVolatileHistory(Watch unstartedWatch)
        {
            return BuildHistory(CancellationToken.None, unstartedWatch, null, 2);
        }

        /// <summary>
        /// Unlimited build from the given key. On cancellation it stops early, but the slice in
        /// progress is still stored.
        /// </summary>
        public void BuildCompleteHistory(CancellationToken cancel, Watch watch, Guid startFromKey)
        {
            BuildHistory(cancel, watch, startFromKey, null);
        }

        /// <summary>
        /// The bookmark session closes before scanning, so the long read holds no session open;
        /// each slice is stored in its own short session.
        /// </summary>
        Guid? BuildHistory(CancellationToken cancel, Watch watch, Guid? startFromKey, int? maxSlices)
        {
            StorageRange range;
            using (var session = _draritro.BeginSession(false, "watch history builder bookmark"))
            {
                var appInstance = session.Load<AppInstance>(watch.AppInstanceId);
                range = InitializeRange(appInstance, session);
                if (startFromKey != null)
                {
                    range.StartFromKey = startFromKey;
                }
                else
                {
                    var bookmark = session.Load<Bookmark>(appInstance.BookmarkId);
                    // Without an explicit key, the bookmark must hold a read position.
                    // StartAfterKey then excludes the bookmarked event itself.
                    if (bookmark.LastReadEventKey == null) throw new InvalidOperationException("Only watches with a bookmark can be indexed");
                    range.StartAfterKey = bookmark.LastReadEventKey.Value;
                }
            }

            TimeSlice currentSlice = null;
            int slicesBuilt = 0;

            // don't set a limit on events counted by the storage engine here, so we'll keep reading until we reach
            // the maxSlices which simulates that limit and supports resuming as we would require to support scheduling
            Guid? resumeFromKey = null;
            foreach (var seq in _eventStore.Get(range))
            {
                if (cancel.IsCancellationRequested)
                {
                    Log.ForContext<WatchHistoryBuilder>().Warning("Cancellation requested while building history for {WatchId}", watch.Id);
                    break;
                }
                
                // A new slice starts when the event's timestamp falls outside the current one.
                // Example with maxSlices 2 and events in slices A, A, B, C: the first A opens
                // slice 1. B stores A and opens slice 2. C finds slicesBuilt equal to 2, records
                // its key as resumeFromKey and stops. B is then stored after the loop.
                if (currentSlice == null || !currentSlice.Includes(seq.UtcTimestamp))
                {
                    // When maxSlices is null, comparing an int with a null int? is always false,
                    // so no limit applies.
                    if (slicesBuilt == maxSlices)
                    {
                        resumeFromKey = seq.Key;
                        break;
                    }

                    if (currentSlice != null)
                    {
                        using (var session = _draritro.BeginSession(false, "watch history slice store"))
                        {
                            session.Store(currentSlice.Id, currentSlice);
                        }
                    }

                    currentSlice = TimeSlice.For(watch.Id, seq.UtcTimestamp);
                    ++slicesBuilt;
                }

                ++currentSlice.CountDuringSlice;
            }

            // Also reached after cancellation or after the slice limit, so the last slice is
            // saved. Nothing is stored if no event matched.
            if (currentSlice != null)
            {
                using (var session = _draritro.BeginSession(false, "final watch history slice store"))
                {
                    session.Store(currentSlice.Id, currentSlice);
                }
            }
            
            return resumeFromKey;
        }

        /// <summary>
        /// Combines the instance's signals and its own filter into one expression. If the result is
        /// blank, both the filter and the event-type predicate stay null on the range. Events are
        /// always read oldest first.
        /// </summary>
        static StorageRange InitializeRange(AppInstance appInstance, IDocumentSession session)
        {
            var range = new StorageRange();

            var combinedFilter = SignalFilters.CombineTrusted(appInstance.SignalIds.Select(s => session.Load<Signal>(s)).ToList(), appInstance.Filter);
            IStructuredEventFilter filter = null;
            Func<uint, bool> isRelevantEventType = null;
            if (!string.IsNullOrWhiteSpace(combinedFilter))
                DataStore.CreateFilter(combinedFilter, out filter, out isRelevantEventType);

            range.IsRelevantEventType = isRelevantEventType;
            range.Filter = filter;
            range.Direction = TraversalDirection.Forward;
            return range;
        }
    }
}
