/*
 * Persists events into time-partitioned extents on disk, mirrors them into a segment cache of
 * deserialized events, and broadcasts each added batch. Add numbers events from a shared arrival
 * counter that is incremented atomically, deserializes them, writes each extent's group, and then
 * updates the cache and the broadcast channel, in that order. Get and Delete walk time segments or
 * extents in the range's direction between its outer bounds. Get serves a segment from its read
 * cache when one exists and otherwise reads the extent. One RetrievalStatistics object is threaded
 * through every segment of a query, and its end condition decides whether enumeration moves on to
 * the next segment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Seq.Storage.Events.Broadcast;
using Seq.Storage.Events.Cache;
using Seq.Storage.Events.Extents;
using Seq.Storage.Filters;
using Seq.Storage.Isam;
using Seq.Storage.Structured;
using Serilog;
using Seq.Storage.Util.IO;
using Seq.MemoryEncoding;
using Seq.Performance;
using Seq.Workers;

namespace Seq.Storage.Events
{
    public sealed class EventStore : IEventStore, IRawStorage, IDisposable
    {
        readonly BroadcastChannel _broadcast;
        readonly ILogger _log;
        readonly SegmentCache _cache;
        readonly ExtentMap _extents;
        StorageEventSharedAssets _shared;
        /// <summary>
        /// Highest arrival order handed out so far; the constructor seeds it from stored events,
        /// and Add increments it with Interlocked so concurrent batches never share a value.
        /// </summary>
        long _lastArr;

        // Divides the scan budget once an uncached segment has to be read from its extent.
        const int UncachedReadTimePenalty = 20;

        /// <summary>
        /// Builds the extent map and cache, recovers the arrival counter from stored events, and
        /// only then starts the cache.
        /// </summary>
        public EventStore(string extentsPath, WorkerPool workerPool, MemoryThresholds memoryThresholds, BroadcastChannel broadcast)
        {
            _broadcast = broadcast;
            _log = Log.ForContext<EventStore>();
            _extents = new ExtentMap(extentsPath);
            _cache = new SegmentCache(_extents, workerPool, memoryThresholds);
            _shared = new StorageEventSharedAssets();

            _log.Information("Opening event store at {ExtentsPath}", extentsPath);

            // Recover the arrival order by reading the last fifty events.
            var range = new StorageRange
            {
                Direction = TraversalDirection.Backward
            };

            // The backward read is ordered by timestamp before arrival order, so the largest
            // arrival order need not come first; the maximum over up to fifty events is kept.
            foreach (var e in Get(range).Take(50))
                _lastArr = Math.Max(_lastArr, e.ArrivalOrder);

            // An empty store leaves the counter at zero, so the first event gets 1; otherwise a
            // margin is added, e.g. a recovered 500 makes the next event 10501.
            if (_lastArr != 0)
                _lastArr += 10000;

            _cache.Start();
        }

        public void Add(StorageEventCreationData[] eventsCreationData, bool lazyFlush = false)
        {
            // A null batch throws; an empty one returns without touching disk, cache or broadcast.
            if (eventsCreationData == null) throw new ArgumentNullException(nameof(eventsCreationData));
            if (eventsCreationData.Length == 0) return;

            // Replace the shared asset cache when it reaches capacity.
            var shared = _shared;
            // Only the caller whose CompareExchange still sees the old instance swaps in a new one
            // and logs; concurrent callers that lose the race simply carry on.
            if (shared.IsAtCapacity && Interlocked.CompareExchange(ref _shared, new StorageEventSharedAssets(), shared) == shared)
            {
                Log.Information("Shared asset cache reached capacity and was flushed");
            }

            // Assign arrival order.
            var segments = new StorageEvent[eventsCreationData.Length];
            
            for (int i = 0; i < eventsCreationData.Length; ++i)
            {
                var creation = eventsCreationData[i];
                // Increment returns the new value, so numbering continues from the counter, e.g. a
                // counter at 10500 gives this event 10501.
                var evt = new StorageEvent(Interlocked.Increment(ref _lastArr), creation.UtcTimestamp, creation.Hash, creation.Document);
                segments[i] = evt;
            }

            // Deserialize the documents for the cache and the broadcast.
            var structured = new StructuredEvent[segments.Length];
            for (int i = 0; i < segments.Length; ++i)
            {
                var evt = segments[i];
                // Documents are deserialized against the shared asset cache as read from the field
                // at this point, which may already be the replacement created above.
                structured[i] = new StructuredEvent(evt.MakeKey(), evt.Hash, Serializer.Deserialize(evt.Document, _shared));
            }

            // Write to disk
            foreach (var grouping in _extents.Partition(segments))
            {
                // Each extent's group is written in its own session, disposed before the next
                // group, with lazyFlush passed through.
                using (var session = grouping.Extent.BeginSession("event write"))
                using (var esx = new EventStoreExtent(session))
                {
                    esx.Add(grouping.Events, lazyFlush);
                }
            }

            // Update cache
            for (int i = 0; i < segments.Length; ++i)
            {
                var evt = segments[i];
                var evtStruct = structured[i];
                // The cache and broadcast are updated only after every write has returned, so a
                // throwing write leaves them untouched, although groups written earlier stay on
                // disk.
                _cache.GetSegment(evt.UtcTimestamp).OnAdded(evtStruct);
            }

            _broadcast.Send(structured);
        }

        /// <summary>
        /// Removes every event in the range extent by extent, dropping each deleted event from its
        /// cache segment as the lazy deletion yields it.
        /// </summary>
        public RetrievalStatistics Delete(StorageRange range, CancellationToken cancel = default(CancellationToken))
        {
            var statistics = new RetrievalStatistics();

            DateTime? startUtc, endUtc;
            range.GetOuterBounds(out startUtc, out endUtc);

            // Enumerate within extents where possible
            var extents = _extents.Enumerate(range.Direction, startUtc, endUtc);

            foreach (var extent in extents)
            {
                // Extents without storage have nothing to delete and are only logged.
                if (extent.HasStorage)
                {
                    using (var session = extent.BeginSession("event delete"))
                    using (var esx = new EventStoreExtent(session))
                    {
                        foreach (var deleted in esx.LazyDelete(range, statistics, cancel))
                            _cache.GetSegment(deleted.UtcTimestamp).OnDeleted(
                                new StructuredEvent(deleted.MakeKey(), deleted.Hash, Serializer.Deserialize(deleted.Document)));
                    }
                }
                else
                {
                    Log.Debug("Extent {Extent} has no storage, ignoring deletion request", extent);
                }

                // After the first extent, range constraints no longer apply
                range.StartFromKey = range.StartAfterKey = null;
            }

            // Deletion always reads extents directly, so the statistics report a complete range
            // and uncached scanning whatever was found.
            statistics.EndCondition = EndCondition.EndRange;
            statistics.UncachedSegmentsScanned = true;

            return statistics;
        }

        /// <summary>
        /// As an iterator, nothing here runs, the argument check included, until the caller starts
        /// enumerating.
        /// </summary>
        public IEnumerable<StructuredEvent> Get(StorageRange range = default(StorageRange), RetrievalStatistics statistics = null, CancellationToken cancel = default(CancellationToken))
        {
            if (range.StartAfterKey.HasValue && range.StartFromKey.HasValue)
                throw new ArgumentException("StartAfterKey cannot be specified alongside StartFromKey");

            // Caller-supplied statistics are added to and not reset, so counts carry across calls
            // that share one object.
            var stats = statistics ?? new RetrievalStatistics();

            StructuredEvent exactMatch;
            // An exact-id filter is answered from a single segment; a true result ends the query
            // with at most one event, even when none was found.
            if (TryExactIdMatch(range, stats, out exactMatch))
            {
                if (exactMatch != null)
                    yield return exactMatch;
                yield break;
            }

            DateTime? startUtc, endUtc;
            range.GetOuterBounds(out startUtc, out endUtc);

            var segments = _cache.Enumerate(range.Direction, startUtc, endUtc);

            bool any = false;

            foreach (Segment segment in segments)
            {
                IEnumerable<StructuredEvent> events;

                ImmutableSortedSet<StructuredEvent> cache;
                if (segment.TryGetReadCache(out cache))
                {
                    _log.Verbose("Segment {Segment} was cached, using it for results", segment);
                    events = GetFromCache(cache, range, stats);
                }
                else
                {
                    _log.Verbose("Segment {Segment} was not cached, reading extent", segment);
                    // The scan budget is cut once per query, at the first uncached segment, e.g.
                    // 1000 becomes 50 and 10 becomes 1 rather than 0.
                    if (!stats.UncachedSegmentsScanned)
                    {
                        stats.UncachedSegmentsScanned = true;
                        if (range.MaximumToScan.HasValue)
                            range.MaximumToScan = Math.Max(1, range.MaximumToScan.Value / UncachedReadTimePenalty);
                    }

                    events = GetFromExtent(range, stats, segment.Range, cancel);
                }

                // StartAfterKey only applies to the first segment.
                range.StartAfterKey = null;

                foreach (var evt in events)
                {
                    // With StartFromKey, the first yielded event must be that key; GetFromCache
                    // skips up to it, so any other first event means the key is absent and the
                    // query fails.
                    if (!any && range.StartFromKey.HasValue)
                    {
                        if (evt.Key != range.StartFromKey.Value)
                            throw new SeqException($"The key {range.StartFromKey} does not exist in the specified range.");

                        range.StartFromKey = null;
                        any = true;
                    }

                    yield return evt;
                }

                // If we overstepped the boundaries of data in specified direction on this segment, no more segments
                if (stats.EndCondition != EndCondition.EndRange)
                    break;
            }

            // When there are no segments at all, the condition stays indeterminate and is reported
            // as a complete range.
            if (stats.EndCondition == EndCondition.Indeterminate)
                stats.EndCondition = EndCondition.EndRange;

            // Reached when no event was yielded, e.g. when a cached segment skipped everything
            // while looking for the key.
            if (!any && range.StartFromKey.HasValue)
                throw new SeqException($"The key {range.StartFromKey} does not exist in the specified range.");
        }

        /// <summary>
        /// Reads one uncached segment from its extent, deserializing each stored event as it is
        /// yielded.
        /// </summary>
        private IEnumerable<StructuredEvent> GetFromExtent(StorageRange range, RetrievalStatistics stats, SegmentRange segment, CancellationToken cancel)
        {
            // Clamp the range to the bounds of the segment
            var lxRange = range;

            // Bounds are narrowed to the segment, e.g. an open start with a segment starting at
            // 10:00 becomes 10:00, while a later query start is kept.
            if (!range.RangeStartUtc.HasValue || segment.StartUtc > range.RangeStartUtc.Value)
                lxRange.RangeStartUtc = segment.StartUtc;

            if (!range.RangeEndUtc.HasValue || segment.EndUtc < range.RangeEndUtc.Value)
                lxRange.RangeEndUtc = segment.EndUtc;
                
            var extent = _extents.GetExtent(segment);

            if (extent.HasStorage)
            {
                using (var session = extent.BeginSession("event query"))
                using (var es = new EventStoreExtent(session))
                {
                    foreach (var evt in es.Get(lxRange, stats, cancel))
                        yield return new StructuredEvent(evt.MakeKey(), evt.Hash, Serializer.Deserialize(evt.Document));
                }
            }
            else
            {
                // A segment with no backing storage contributes nothing and lets the caller move
                // on to the next segment.
                stats.EndCondition = EndCondition.EndRange;
            }
        }

        /// <summary>
        /// Filters an immutable sorted cache snapshot, yielding matches while updating the
        /// statistics shared with the rest of the query.
        /// </summary>
        private IEnumerable<StructuredEvent> GetFromCache(ImmutableSortedSet<StructuredEvent> cache, StorageRange range, RetrievalStatistics stats)
        {
            var results = range.Direction != TraversalDirection.Backward
                ? (IEnumerable<StructuredEvent>)cache
                : cache.Reverse();

            // Start bounds are inclusive and end bounds exclusive: forward skips events before the
            // start, and backward skips events at or after the end.
            if (range.Direction == TraversalDirection.Forward)
            {
                if (range.RangeStartUtc != null)
                    results = results.SkipWhile(e => e.UtcTimestamp < range.RangeStartUtc);
            }
            else
            {
                if (range.RangeEndUtc != null)
                    results = results.SkipWhile(e => e.UtcTimestamp >= range.RangeEndUtc);
            }

            // StartAfterKey excludes the key itself, while StartFromKey skips up to the key and
            // includes it; Get rejects a range that sets both.
            if (range.StartAfterKey.HasValue)
            {
                var compare = IsBeforeOrEqualInDirection(range.StartAfterKey.Value, range.Direction);
                results = results.SkipWhile(compare);
            }
            else if (range.StartFromKey.HasValue)
            {
                results = results.SkipWhile(e => e.Key != range.StartFromKey.Value);
            }

            foreach (StructuredEvent evt in results)
            {
                // Hitting the far bound in the traversal direction ends this segment's scan with
                // the condition still indeterminate; it becomes EndRange below, so Get goes on to
                // the next segment.
                if (range.Direction == TraversalDirection.Backward)
                {
                    if (range.RangeStartUtc.HasValue && evt.UtcTimestamp < range.RangeStartUtc.Value)
                        break;
                }
                else if (range.RangeEndUtc.HasValue)
                {
                    if (evt.UtcTimestamp >= range.RangeEndUtc.Value)
                        break;
                }

                // Counts are shared across segments, so the budgets below compare query-wide
                // totals, not per-segment ones.
                stats.ScannedEventCount++;
                stats.LastReadKey = evt.Key;

                // The cheap event-type check runs before the full filter; every scanned event
                // counts toward the budget whether or not it matches.
                if (range.IsRelevantEventType == null || range.IsRelevantEventType(evt.Hash))
                {
                    if (range.Filter == null || range.Filter.Includes(evt))
                    {
                        ++stats.MatchingEventCount;
                        yield return evt;
                    }
                }

                if (range.MaximumToScan.HasValue && stats.ScannedEventCount >= range.MaximumToScan)
                {
                    stats.EndCondition = EndCondition.MaximumScanned;
                    break;
                }

                // Short-circuiting needs at least one match, e.g. with ShortCircuitAfter at 100
                // and no matches yet, scanning goes on past 100.
                if (stats.MatchingEventCount != 0 && range.ShortCircuitAfter.HasValue && stats.ScannedEventCount >= range.ShortCircuitAfter)
                {
                    stats.EndCondition = EndCondition.ShortCircuit;
                    break;
                }
            }

            if (stats.EndCondition == EndCondition.Indeterminate)
                stats.EndCondition = EndCondition.EndRange;
        }

        /// <summary>
        /// Returns false, so that Get falls back to a normal scan, unless the filter is an exact-id
        /// match with no start key and a positive scan budget; a null MaximumToScan fails the
        /// lifted comparison and also falls back.
        /// </summary>
        bool TryExactIdMatch(StorageRange range, RetrievalStatistics stats, out StructuredEvent evt)
        {
            evt = null;

            Guid id;
            if (range.Filter == null || !range.Filter.IsExactIdMatch(out id) || range.StartFromKey != null
                || range.StartAfterKey != null || !(range.MaximumToScan > 0))
                return false;

            // The id encodes its timestamp, which picks the one segment that could hold it.
            var ts = StorageEvent.UnpackUtcTimestamp(id);
            var segment = _cache.GetSegment(ts);

            ImmutableSortedSet<StructuredEvent> cache;
            if (segment.TryGetReadCache(out cache))
            {
                // Comparator only looks at the key, so other properties are irrelevant for matching 
                if (cache.TryGetValue(StructuredEvent.EquivalentOf(id), out evt))
                {
                    stats.ScannedEventCount = 1;
                }
                else
                {
                    evt = null;
                }
            }
            else
            {
                // On a cache miss, the original range, filter included, is run against that
                // segment's extent, and at most one event is expected.
                stats.UncachedSegmentsScanned = true;

                var extent = _extents.GetExtent(segment.Range);
                if (extent.HasStorage)
                {
                    using (var session = extent.BeginSession("event id query"))
                    using (var esx = new EventStoreExtent(session))
                    {
                        var storage = esx.Get(range).SingleOrDefault();
                        if (storage != null)
                        {
                            evt = new StructuredEvent(storage.MakeKey(), storage.Hash, Serializer.Deserialize(storage.Document));
                            stats.ScannedEventCount = 1; 
                        }
                    }
                }
            }

            stats.EndCondition = EndCondition.EndRange;
            return true;
        }

        /// <summary>
        /// Builds the SkipWhile predicate for StartAfterKey from the timestamp and arrival order
        /// packed into the key, e.g. forward from (10:00, 7) skips (10:00, 7) and yields (10:00, 8)
        /// first.
        /// </summary>
        static Func<StructuredEvent, bool> IsBeforeOrEqualInDirection(Guid id, TraversalDirection direction)
        {
            DateTime startTimestampUtc;
            long startArrivalOrder;
            StorageEvent.UnpackKey(id, out startTimestampUtc, out startArrivalOrder);

            if (direction == TraversalDirection.Forward)
            {
                return e =>
                    e.UtcTimestamp < startTimestampUtc
                    || (e.UtcTimestamp == startTimestampUtc && e.ArrivalOrder <= startArrivalOrder);
            }

            return e =>
                e.UtcTimestamp > startTimestampUtc
                || (e.UtcTimestamp == startTimestampUtc && e.ArrivalOrder >= startArrivalOrder);
        }

        public CacheMetrics GetCacheMetrics()
        {
            // Metrics are computed relative to the current UTC time.
            return _cache.GetMetrics(DateTime.UtcNow);
        }

        public DiskMetrics GetDiskMetrics()
        {
            return new DiskMetrics
            {
                SpaceRemainingBytes = DiskUtil.GetFreeSpaceBytes(_extents.ExtentsPath)
            };
        }

        public void Compact(CancellationToken cancel)
        {
            ExtentCompactor.Compact(_extents, cancel);
        }

        public void Dispose()
        {
            _extents.Dispose();
        }
    }
}
