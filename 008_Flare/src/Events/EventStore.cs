/*
 * Stores, deletes and reads events by pairing a native storage engine with a time-segmented
 * in-memory cache. Writes are assigned arrival orders, handed to the engine, applied to the cache
 * segment for each event's timestamp and then broadcast. Reads walk the cache segments in
 * traversal direction. They serve cached segments from memory and switch to streaming engine
 * queries for cold stretches, holding one slot of a shared disk-reader semaphore for the rest of
 * the enumeration. Deletions either truncate whole aligned time ranges or delete event by event,
 * and the affected segments are told either way. Index maintenance, storage metrics and
 * diagnostics are issued as text queries against the engine's system tables.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Flare.Broadcast;
using Flare.Cache;
using Flare.Diagnostics.Reporting;
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Indexes;
using Flare.MemoryEncoding;
using Flare.Native;
using Flare.Native.Ffi;
using Flare.Queries.Caching;
using Flare.Storage;
using Flare.Storage.Formatting;
using Flare.Time;
using Serilog;

namespace Flare.Events;

using Bound = Flare.Native.Bound;
using Key = Flare.Native.Key;
using Ordering = Flare.Native.Ordering;
using Range = Flare.Native.Range;
using Result = Flare.Ffi.Result;

/// <summary>
/// Writes and deletes go to the engine and then to the cache segment covering each affected
/// timestamp, which keeps the cached view in step with what is on disk.
/// </summary>
public sealed class EventStore : IEventStore, IDiagnosticReporter, IRawStorage {
	private readonly BroadcastChannel _broadcast;
	/// <summary>
	/// Used only in the wait warning; the semaphore holds the real slot count.
	/// </summary>
	private readonly uint _diskReaderLimit;
	private readonly StorageEngine _engine;
	private readonly SegmentCache _cache;
	/// <summary>
	/// Each Project or Get call takes at most one slot, from its first disk read until the
	/// enumeration completes or is disposed.
	/// </summary>
	private readonly Semaphore _readRateLimit;

	private readonly ILogger _log = Log.ForContext<EventStore>();
	private readonly FilterCache _indexPredicateCache = new();

	/// <summary>
	/// Passed to Serializer.Deserialize for every added event, and swapped for a fresh instance
	/// once it reports it is at capacity.
	/// </summary>
	private SharedAssets _shared = new();

	/// <summary>
	/// A waiter that has been stuck too long increments this counter, and every waiter that
	/// captured the older value then gives up.
	/// </summary>
	private long _readerGeneration;
	/// <summary>
	/// Highest arrival order handed out so far; Add increments it once per event, so events in one
	/// batch get consecutive values.
	/// </summary>
	private long _lastArr;
	/// <summary>
	/// Disk reads get a twentieth of the scan budget, because an uncached read costs more than a
	/// cached one; see ComputePrefixRange for a worked value.
	/// </summary>
	private const int UncachedReadTimePenalty = 20;

	public const int DefaultDiskReaderLimit = 5;

	/// <summary>
	/// The semaphore starts with every slot free, and its initial and maximum counts both equal the
	/// configured limit.
	/// </summary>
	internal EventStore(StorageEngine storageEngine, SegmentCache segmentCache, BroadcastChannel broadcast, uint diskReaderLimit) {
		_broadcast = broadcast ?? throw new ArgumentNullException(nameof(broadcast));
		_diskReaderLimit = diskReaderLimit;
		_engine = storageEngine ?? throw new ArgumentNullException(nameof(storageEngine));
		_cache = segmentCache ?? throw new ArgumentNullException(nameof(segmentCache));
		_readRateLimit = new Semaphore((int)diskReaderLimit, (int)diskReaderLimit);
	}

	/// <summary>
	/// This is a compare-and-swap loop that reads the field and tries to swap in the new value,
	/// retrying if another thread changed it in between; the supplied value replaces the current
	/// one whatever its size.
	/// </summary>
	internal void SetLastArrived(long lastArrived) {
		long initialValue, latestValue;

		do {
			initialValue = _lastArr;
			latestValue = Interlocked.CompareExchange(ref _lastArr, lastArrived, initialValue);
		} while (initialValue != latestValue);
	}
	/// <summary>
	/// A null array throws and an empty array does nothing; nothing reaches the engine, cache or
	/// broadcast until every event in the batch has been deserialized.
	/// </summary>
	public void Add(StorageEventCreationData[] eventsCreationData) {
		if (eventsCreationData == null) {
			throw new ArgumentNullException(nameof(eventsCreationData));
		}

		if (eventsCreationData.Length == 0) {
			return;
		}

		// Only the thread whose compare-exchange actually replaces the captured full instance logs
		// the flush, so racing writers produce one log line.
		SharedAssets assets = _shared;
		if (assets.IsAtCapacity && ReferenceEquals(Interlocked.CompareExchange(ref _shared, new SharedAssets(), assets), assets)) {
			Log.Information("Shared asset cache reached capacity and was flushed");
		}

		StructuredEvent[] events = new StructuredEvent[eventsCreationData.Length];
		for (int i = 0; i < eventsCreationData.Length; i++) {
			StorageEventCreationData creationData = eventsCreationData[i];
			// Interlocked.Increment gives each event a unique arrival order even when several Add
			// calls run at once, and that order becomes part of the event key.
			StorageEvent storageEvent = new(Interlocked.Increment(ref _lastArr),
				creationData.UtcTimestamp, creationData.Hash, creationData.Document);

			events[i] = new StructuredEvent(storageEvent.MakeKey(), storageEvent.Hash, Serializer.Deserialize(storageEvent.Document, _shared));
		}

		// The engine is written before the cache segments are updated and before subscribers are
		// told, so a broadcast event is already stored.
		_engine.Add(events);
		foreach (StructuredEvent evt in events) {
			_cache.GetSegment(evt.UtcTimestamp).OnAdded(evt);
		}
		_broadcast.Send(events);
	}

	/// <summary>
	/// Strict removal deletes the whole range and discards the resume information.
	/// </summary>
	public void Delete(EventStoreRange range, CancellationToken cancel) {
		Remove(range, true, out _, cancel);
	}

	/// <summary>
	/// Non-strict removal may stop early; the result says where to resume and whether anything was
	/// deleted.
	/// </summary>
	public IncrementalDeletionResult Drain(EventStoreRange range, CancellationToken cancel) {
		Remove(range, false, out IncrementalDeletionResult result, cancel);
		return result;
	}

	/// <summary>
	/// Three strategies are chosen in order. First, whole-range truncation when there is no filter,
	/// no start key and both bounds are aligned. Second, for non-strict calls, incremental lazy
	/// deletion that reports its own resume point. Third, strict lazy deletion of every matching
	/// event. Each path also updates the cache segments.
	/// </summary>
	private void Remove(EventStoreRange range, bool strict, out IncrementalDeletionResult incrementalDeletionResult, CancellationToken cancel) {
		DateTime? resumeStart = null;
		bool progressed;

		// Truncation needs only time bounds, so it is possible only when nothing narrows the range
		// below whole aligned intervals.
		if (range.Filter == null && range.StartFromKey == null && range.StartAfterKey == null && IsTickAligned(range.Bounds)) {
			_engine.Truncate(range.Bounds, cancel);
			foreach (Segment segment in _cache.Enumerate(TraversalDirection.Forward, range.Bounds)) {
				// Segments overlapping the bounds are told only about the part of their own range
				// that was truncated.
				DateTimeRangeBounds? intersection = range.Bounds.Over(segment.Range.ToDateTimeRange());
				if (intersection != null) {
					segment.OnTruncated(intersection.Value);
				}
			}
			progressed = true;
		} else if (!strict) {
			StrongBox<IncrementalDeletionResult> result = new();
			// The engine fills the strong box as deletion proceeds, and its values are read after
			// the lazy sequence has been fully enumerated.
			foreach (StructuredEvent evt in _engine.LazyDeleteIncremental(range, result, cancel)) {
				_cache.GetSegment(evt.UtcTimestamp).OnDeleted(evt);
			}
			resumeStart = result.Value.ResumeStart;
			progressed = result.Value.Progressed;
		} else {
			// Deletion is lazy, so the foreach drives it, and each deleted event is removed from
			// its cache segment as it comes back.
			foreach (StructuredEvent evt in _engine.LazyDelete(range, cancel)) {
				_cache.GetSegment(evt.UtcTimestamp).OnDeleted(evt);
			}
			resumeStart = range.Bounds.End;
			progressed = true;
		}

		// Truncation leaves resumeStart null, so the result falls back to the range end.
		incrementalDeletionResult = new IncrementalDeletionResult(resumeStart ?? range.Bounds.End, progressed);
	}

	/// <summary>
	/// Both bounds must be aligned; an open (null) bound counts as aligned.
	/// </summary>
	private static bool IsTickAligned(DateTimeRangeBounds bounds) {
		return IsTickAligned(bounds.Start) && IsTickAligned(bounds.End);
	}

	private static bool IsTickAligned(DateTime? bound) {
		// Subtracting the leftover of TotalMinutes modulo five leaves TimeOfDay unchanged only
		// when that leftover is zero. For example, 10:05:00 gives 605 % 5 = 0 and is aligned,
		// while 10:07:30 gives 607.5 % 5 = 2.5 and is not.
		return bound is null || bound.Value.TimeOfDay is var tickResolutionMs && tickResolutionMs == bound.Value.TimeOfDay.Add(-TimeSpan.FromMinutes(bound.Value.TimeOfDay.TotalMinutes % 5));
	}

	/// <summary>
	/// Definitions that fail validation are skipped; only compile exceptions are logged, and the
	/// valid ones are sent to the engine in a single call whose result is returned.
	/// </summary>
	public bool UpdateIndexes(IEnumerable<IndexDefinition> indexes, CancellationToken cancel) {
		Dictionary<Guid, FilterPlanPredicate> backlog = new();

		foreach (IndexDefinition index in indexes) {
			if (ValidateIndexDefinition(index, out FilterPlan? validatedPlan, out Exception? ex)) {
				// Dictionary.Add throws ArgumentException if two definitions share an Id.
				backlog.Add(index.Id, (FilterPlanPredicate)validatedPlan);
			} else if (ex != null) {
				_log.Error(ex, "The filter for index `{IndexDescription}` ({IndexId}) could not be compiled; skipping update for this index", index.Description, index.Id);
			}
		}

		IndexPredicate[] validPairs = backlog.Select(p => new IndexPredicate(p.Key, p.Value)).ToArray();

		return _engine.UpdateIndexes(validPairs, cancel);
	}

	/// <summary>
	/// Returns true only when the predicate compiles through the cache and is deterministic. A
	/// nondeterministic or uncompiled predicate returns false with no exception, so callers skip it
	/// without logging.
	/// </summary>
	private bool ValidateIndexDefinition(IndexDefinition indexDefinition, [NotNullWhen(true)] out FilterPlan? plan, out Exception? exception) {
		try {
			if (_indexPredicateCache.TryGetStrict(indexDefinition.Predicate, out plan)) {
				if (!FilterExpressionDeterminism.IsNondeterministic(plan.Expression)) {
					exception = null;
					return true;
				}

				exception = null;
				return false;
			}

			exception = null;
			return false;
		} catch (Exception ex) {
			exception = ex;
			plan = null;
			return false;
		}
	}

	/// <summary>
	/// This single projected column reads the event's Data property; Get-style reads reuse the
	/// projection pipeline through it and rebuild events from that one value.
	/// </summary>
	private static readonly FlareExpression ProjectData = new FlarePropertyExpression("Data", true);
	private static readonly ProjectionColumn[] DataProjectionColumns = new[] { new ProjectionColumn(ProjectData, ExpressionFragmentCompiler.CompileAndLift(ProjectData)) };

	/// <summary>
	/// Returns lazily, so validation errors surface on the first MoveNext. The statistics object is
	/// shared across every segment read, which makes scan limits and counts cumulative over the
	/// whole traversal.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveOptimization)]
	public IEnumerable<QueryRow> Project(Projection projection, object[]? sharedColumnBuffer, CancellationToken cancel, RetrievalStatistics? statistics = null) {
		if (projection.StartAfterKey != null && projection.StartFromKey != null) {
			throw new ArgumentException("`StartAfterKey` cannot be specified alongside `StartFromKey`.");
		}
		// When a shared buffer is given, every yielded row reuses it, so callers must consume each
		// row before advancing.
		if (sharedColumnBuffer != null && sharedColumnBuffer.Length != projection.Columns.Length) {
			throw new ArgumentException("The shared column buffer must have same length as the projected column list.");
		}

		RetrievalStatistics stats = statistics ?? new RetrievalStatistics();
		// An exact-id predicate is answered by a single lookup; the method returns after that
		// lookup whether or not a row was found.
		if (TryExactIdMatch(projection, stats, out QueryRow fastMatch)) {
			if (fastMatch.HasValues) {
				yield return fastMatch;
			}
			yield break;
		}

		// Outer bounds are narrowed by the start keys so that segment enumeration begins at the
		// right place.
		DateTimeRangeBounds outerBounds = BoundedTraversal.GetOuterBounds(projection.Bounds, projection.Direction, projection.StartFromKey, projection.StartAfterKey);
		IEnumerable<Segment> segmentsToScan = _cache.Enumerate(projection.Direction, outerBounds);

		// the `startFrom` and `startAfter` keys only apply to the first segment scanned.
		bool any = false;
		bool readFromDisk = false;
		bool readToCompletion = false;

		try {
			using IEnumerator<Segment> segmentEnumerator = segmentsToScan.GetEnumerator();
			Segment? seg = null;
			// seg can already hold a hot segment found while scanning ahead for the cold prefix;
			// it is then processed without advancing the enumerator again.
			while (seg != null || segmentEnumerator.MoveNext()) {
				seg ??= segmentEnumerator.Current;

				IEnumerable<QueryRow> @this;
				// While the cache is warming up, a segment that is not yet loaded may be waited
				// for for up to 12 seconds before falling back to disk.
				if (seg.TryGetReadCache(out ImmutableSortedSet<StructuredEvent>? cache) || _cache.IsWarmingUp && seg.WaitForReadCache(TimeSpan.FromSeconds(12), cancel, out cache)) {
					_log.Verbose("Segment {Segment} was cached, using it for results", seg);
					cancel.ThrowIfCancellationRequested();

					@this = GetFromCache(cache, projection, sharedColumnBuffer, stats);
					seg = null;
				} else if (projection.Direction == TraversalDirection.Forward && !readFromDisk) {
					// For forward traversal, take the cold prefix in one streaming engine read and stop.
					_log.Debug("Segment {Segment} was not cached, reading remaining range from disk", seg);

					AcquireReadRateLimit(cancel);
					readFromDisk = true;
					stats.UncachedSegmentsScanned = true;

					// Scanning ahead consumes every cold segment up to the next segment with hot
					// events, so that the whole cold run is covered by one engine query.
					Segment coldSegment = seg;
					while (segmentEnumerator.MoveNext()) {
						if (segmentEnumerator.Current.HotCount > 0) {
							seg = segmentEnumerator.Current;
							break;
						}
					}

					// If no hot segment followed, seg still refers to the cold segment; clearing
					// it ends the loop after this read, and readToCompletion is true.
					if (ReferenceEquals(seg, coldSegment)) {
						seg = null;
					}

					// The read covers from the cold segment's start up to the hot segment's start,
					// and scanning then resumes in memory at the hot segment.
					Projection prefixProjection = ComputePrefixRange(projection, stats, coldSegment, seg, out readToCompletion);
					@this = GetFromEngine(prefixProjection, sharedColumnBuffer, stats, cancel);
				} else {
					// Backward traversal (and any tail after a hot boundary): read the cold remainder
					// in one streaming engine read.
					_log.Debug("Segment {Segment} was not cached, reading remaining range from disk", seg);

					// This covers backward traversal, or a cold segment met after a disk read has
					// already happened; everything from this segment to the end of the traversal
					// is read in one query, and the loop stops afterwards.
					Projection remaining = ComputeRemainingRange(projection, stats, seg);

					// A slot is already held from an earlier prefix read, and taking a second one
					// would hold two slots for one call.
					if (!readFromDisk) {
						AcquireReadRateLimit(cancel);
						readFromDisk = true;
					}

					stats.UncachedSegmentsScanned = true;
					readToCompletion = true;
					@this = GetFromEngine(remaining, sharedColumnBuffer, stats, cancel);
					seg = null; // remainder includes this segment
				}

				// Clearing the key after the first read stops later segments from skipping events
				// against it.
				projection.StartAfterKey = null; // only the first segment we scan should take advantage of the startAfter optimisation

				if (projection.StartFromKey == null) {
					foreach (QueryRow evt in @this) {
						yield return evt;
					}
				} else {
					// if the user requested to start from a specific event we have to make sure it exists and that we drop all events before it.
					foreach (QueryRow evt in @this) {
						if (!any) {
							// StartFromKey must be the very first row returned; any other first
							// row means the key is not in range.
							if (evt.Key != projection.StartFromKey.Value) {
								throw new FlareUserException($"The key {projection.StartFromKey} does not exist in the specified range.");
							}

							projection.StartFromKey = null; // only the first row is subject to this verification
							any = true;
						}

						yield return evt;
					}
				}

				// A limit other than the end of the range stops all further segments, for example
				// when a maximum scan count or short circuit was hit inside a segment.
				if (readToCompletion || stats.EndCondition != EndCondition.EndRange) {
					break;
				}
			}
		} finally {
			// Runs when enumeration completes, throws, or is disposed early, and releases only a
			// slot that was actually taken.
			if (readFromDisk) {
				_readRateLimit.Release();
			}
		}

		if (stats.EndCondition == EndCondition.NotSet) {
			stats.EndCondition = EndCondition.EndRange;
		}

		// Covers the case where no row was produced at all, so the key was never confirmed.
		if (!any && projection.StartFromKey != null) {
			throw new FlareUserException($"The key {projection.StartFromKey} does not exist in the specified range.");
		}
	}

	/// <summary>
	/// Mirrors Project step for step but yields whole events. Disk reads go through the single Data
	/// column and are rebuilt into events. The StartFromKey check applies to the first event
	/// whatever the read path.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveOptimization)]
	public IEnumerable<StructuredEvent> Get(EventStoreRange range, CancellationToken cancel, RetrievalStatistics? statistics = null) {
		if (range.StartAfterKey != null && range.StartFromKey != null) {
			throw new ArgumentException("`StartAfterKey` cannot be specified alongside `StartFromKey`.");
		}

		RetrievalStatistics stats = statistics ?? new RetrievalStatistics();
		if (TryExactIdMatch(range, stats, out StructuredEvent? fastMatch)) {
			if (fastMatch != null) {
				yield return fastMatch;
			}
			yield break;
		}

		DateTimeRangeBounds outerBounds = BoundedTraversal.GetOuterBounds(range.Bounds, range.Direction, range.StartFromKey, range.StartAfterKey);
		IEnumerable<Segment> segmentsToScan = _cache.Enumerate(range.Direction, outerBounds);

		// the `startFrom` and `startAfter` keys only apply to the first segment scanned.
		bool any = false;
		bool readFromDisk = false;
		bool readToCompletion = false;

		try {
			using IEnumerator<Segment> segmentEnumerator = segmentsToScan.GetEnumerator();
			Segment? seg = null;
			while (seg != null || segmentEnumerator.MoveNext()) {
				seg ??= segmentEnumerator.Current;

				IEnumerable<StructuredEvent> @this;
				if (seg.TryGetReadCache(out ImmutableSortedSet<StructuredEvent>? cache) || _cache.IsWarmingUp && seg.WaitForReadCache(TimeSpan.FromSeconds(12), cancel, out cache)) {
					_log.Verbose("Segment {Segment} was cached, using it for results", seg);
					cancel.ThrowIfCancellationRequested();

					// Otherwise, the events are already in memory - we can just filter them up.
					@this = GetFromCache(cache, range, stats);
					seg = null;
				} else if (range.Direction == TraversalDirection.Forward && !readFromDisk) {
					// For forward traversal, take the cold prefix in one streaming engine read and stop.
					_log.Debug("Segment {Segment} was not cached, reading remaining range from disk", seg);

					AcquireReadRateLimit(cancel);
					readFromDisk = true;
					stats.UncachedSegmentsScanned = true;

					Segment coldSegment = seg;
					while (segmentEnumerator.MoveNext()) {
						if (segmentEnumerator.Current.HotCount > 0) {
							seg = segmentEnumerator.Current;
							break;
						}
					}

					if (ReferenceEquals(seg, coldSegment)) {
						seg = null;
					}

					EventStoreRange prefixRange = ComputePrefixRange(range, stats, coldSegment, seg, out readToCompletion);
					@this = GetFromEngine(prefixRange, stats, cancel);
				} else {
					_log.Debug("Segment {Segment} was not cached, reading remaining range from disk", seg);

					EventStoreRange remaining = ComputeRemainingRange(range, stats, seg);

					if (!readFromDisk) {
						AcquireReadRateLimit(cancel);
						readFromDisk = true;
					}

					stats.UncachedSegmentsScanned = true;
					readToCompletion = true;
					@this = GetFromEngine(remaining, stats, cancel);
					seg = null; // remainder includes this segment
				}

				range.StartAfterKey = null; // only the first segment we scan should take advantage of the startAfter optimisation

				foreach (StructuredEvent evt in @this) {
					if (!any && range.StartFromKey != null) {
						if (evt.Key != range.StartFromKey.Value) {
							throw new FlareUserException($"The key {range.StartFromKey} does not exist in the specified range.");
						}

						range.StartFromKey = null; // only the first row is subject to this verification
						any = true;
					}

					yield return evt;
				}

				if (readToCompletion || stats.EndCondition != EndCondition.EndRange) {
					break;
				}
			}
		} finally {
			if (readFromDisk) {
				_readRateLimit.Release();
			}
		}

		if (stats.EndCondition == EndCondition.NotSet) {
			stats.EndCondition = EndCondition.EndRange;
		}

		if (!any && range.StartFromKey != null) {
			throw new FlareUserException($"The key {range.StartFromKey} does not exist in the specified range.");
		}
	}

	/// <summary>
	/// Sets the engine read for a cold run: its start moves to the cold segment's start, and its
	/// end moves to the next hot segment's start when one exists, with readToCompletion telling the
	/// caller whether scanning continues afterwards.
	/// </summary>
	private static EventStoreRange ComputePrefixRange(
		EventStoreRange range,
		RetrievalStatistics stats,
		Segment firstColdSegment,
		Segment? firstHotSegment,
		out bool readToCompletion) {
		EventStoreRange subrange = range;
		if (range.MaximumToScan != null) {
			// The budget is what has already been scanned plus a twentieth of the requested
			// maximum, with at least one. For example, a maximum of 1000 with 300 already scanned
			// gives 300 + 50 = 350, and a maximum of 10 gives 300 + 1.
			subrange.MaximumToScan = stats.ScannedEventCount + Math.Max(1, range.MaximumToScan.Value / UncachedReadTimePenalty);
		}

		SegmentRange coldRange = firstColdSegment.Range;
		// The start is moved only forward, or set when the requested start is open, so the read
		// never goes before the caller's bounds.
		if (range.Bounds.Start is null || coldRange.StartUtc > range.Bounds.Start.Value) {
			subrange.Bounds = subrange.Bounds.WithStart(coldRange.StartUtc);
		}

		if (firstHotSegment == null) {
			readToCompletion = true;
		} else {
			readToCompletion = false;
			SegmentRange hotRange = firstHotSegment.Range;
			// The end is pulled in to the hot segment only when that shortens the range.
			if (range.Bounds.End is null || hotRange.StartUtc < range.Bounds.End.Value) {
				subrange.Bounds = subrange.Bounds.WithEnd(hotRange.StartUtc);
			}
		}

		return subrange;
	}

	/// <summary>
	/// Used for reads that run to the end of the traversal. Forward reads start at the cold
	/// segment's start; backward reads end at the cold segment's end, leaving the far bound as
	/// requested.
	/// </summary>
	private static EventStoreRange ComputeRemainingRange(EventStoreRange range, RetrievalStatistics stats, Segment firstColdSegment) {
		EventStoreRange subrange = range;
		if (range.MaximumToScan != null) {
			subrange.MaximumToScan = stats.ScannedEventCount + Math.Max(1, range.MaximumToScan.Value / UncachedReadTimePenalty);
		}

		SegmentRange remainingRange = firstColdSegment.Range;
		if (range.Direction == TraversalDirection.Forward) {
			if (range.Bounds.Start is null || remainingRange.StartUtc > range.Bounds.Start.Value) {
				subrange.Bounds = subrange.Bounds.WithStart(remainingRange.StartUtc);
			}
		} else {
			if (range.Bounds.End is null || remainingRange.EndUtc < range.Bounds.End.Value) {
				subrange.Bounds = subrange.Bounds.WithEnd(remainingRange.EndUtc);
			}
		}

		return subrange;
	}

	/// <summary>
	/// Same computation as the EventStoreRange overload, applied to a projection.
	/// </summary>
	private static Projection ComputePrefixRange(
		Projection projection,
		RetrievalStatistics stats,
		Segment firstColdSegment,
		Segment? firstHotSegment,
		out bool readToCompletion) {
		Projection subrange = projection;
		if (projection.MaximumToScan != null) {
			subrange.MaximumToScan = stats.ScannedEventCount + Math.Max(1, projection.MaximumToScan.Value / UncachedReadTimePenalty);
		}

		SegmentRange coldRange = firstColdSegment.Range;
		if (projection.Bounds.Start is null || coldRange.StartUtc > projection.Bounds.Start.Value) {
			subrange.Bounds = subrange.Bounds.WithStart(coldRange.StartUtc);
		}

		if (firstHotSegment == null) {
			readToCompletion = true;
		} else {
			readToCompletion = false;
			SegmentRange hotRange = firstHotSegment.Range;
			if (projection.Bounds.End is null || hotRange.StartUtc < projection.Bounds.End.Value) {
				subrange.Bounds = subrange.Bounds.WithEnd(hotRange.StartUtc);
			}
		}

		return subrange;
	}

	/// <summary>
	/// Same computation as the EventStoreRange overload, applied to a projection.
	/// </summary>
	private static Projection ComputeRemainingRange(Projection projection, RetrievalStatistics stats, Segment firstColdSegment) {
		Projection subrange = projection;
		if (projection.MaximumToScan != null) {
			subrange.MaximumToScan = stats.ScannedEventCount + Math.Max(1, projection.MaximumToScan.Value / UncachedReadTimePenalty);
		}

		SegmentRange remainingRange = firstColdSegment.Range;
		if (projection.Direction == TraversalDirection.Forward) {
			if (projection.Bounds.Start is null || remainingRange.StartUtc > projection.Bounds.Start.Value) {
				subrange.Bounds = subrange.Bounds.WithStart(remainingRange.StartUtc);
			}
		} else {
			if (projection.Bounds.End is null || remainingRange.EndUtc < projection.Bounds.End.Value) {
				subrange.Bounds = subrange.Bounds.WithEnd(remainingRange.EndUtc);
			}
		}

		return subrange;
	}

	/// <summary>
	/// Polls the semaphore every 2 seconds. It warns once after 8 seconds of waiting. After 12
	/// seconds, the first waiter to win the compare-exchange bumps the reader generation. Any
	/// waiter whose captured generation is then stale, including the one that bumped it, throws a
	/// capacity exception instead of waiting on. Cancellation is checked only after a timed-out
	/// poll.
	/// </summary>
	private void AcquireReadRateLimit(CancellationToken cancel) {
		TimeSpan waited = TimeSpan.Zero;
		TimeSpan polling = TimeSpan.FromSeconds(2);
		TimeSpan warn = TimeSpan.FromSeconds(8);
		TimeSpan abort = TimeSpan.FromSeconds(12);

		bool hasWarned = false;
		// Captured before waiting, so an abort started by any other waiter after this point also
		// cancels this one.
		long mandate = Interlocked.Read(ref _readerGeneration);

		while (!_readRateLimit.WaitOne(polling)) {
			cancel.ThrowIfCancellationRequested();

			waited += polling;

			// The warning and the abort are in an else-if chain, so the poll that issues the
			// warning never aborts. The timeline is a warning at 8 seconds and an abort at the
			// 12-second poll.
			if (!hasWarned && waited >= warn) {
				hasWarned = true;
				_log.Warning("Waited {WaitSoFar} so far for one of {DiskReaderLimit} disk reader slots", waited, _diskReaderLimit);
			} else if (waited >= abort && Interlocked.CompareExchange(ref _readerGeneration, mandate + 1, mandate) == mandate) {
				_log.Warning("Disk reader slot could not be obtained in {WaitSoFar}; aborting all pending reads to prevent congestion", waited);
			}

			// Seeing a new generation means some waiter gave up on congestion; every thread with
			// the old generation throws here.
			if (Interlocked.Read(ref _readerGeneration) != mandate) {
				_log.Error("Reader generation was cancelled, aborting disk read");
				throw new FlareCapacityException("The server is currently processing several long-running queries; your request was cancelled to prevent I/O exhaustion, please try again shortly.");
			}
		}
	}

	/// <summary>
	/// A one-slot buffer is reused for every row, and each event is rebuilt from the Data
	/// dictionary in column 0 before the next row overwrites it.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	private IEnumerable<StructuredEvent> GetFromEngine(EventStoreRange range, RetrievalStatistics stats, CancellationToken cancel) {
		if (stats == null) {
			throw new ArgumentNullException(nameof(stats));
		}

		Projection projection = RangeToProjection(range);
		object?[] buffer = new object?[1];

		foreach (QueryRow row in GetFromEngine(projection, buffer, stats, cancel)) {
			IReadOnlyDictionary<string, object?>? eventData = (IReadOnlyDictionary<string, object?>?)row.ColumnValues[0];
			yield return Flare.Storage.Formatting.DocumentFormat.EventFromClefMinus(eventData!, row.ArrivalOrder, row.UtcTimestamp, null);
		}
	}

	/// <summary>
	/// The filter, if any, becomes the projection predicate, including its exact-id form so the
	/// fast lookup can still be used.
	/// </summary>
	private static Projection RangeToProjection(EventStoreRange range) {
		Projection projection = new() {
			Bounds = range.Bounds,
			Direction = range.Direction,
			StartFromKey = range.StartFromKey,
			StartAfterKey = range.StartAfterKey,
			IndexExpression = range.IndexExpression,
			ShortCircuitAfter = range.ShortCircuitAfter,
			MaximumToScan = range.MaximumToScan,
			Columns = DataProjectionColumns
		};

		if (range.Filter != null) {
			projection.Predicate = new ProjectionPredicate(range.Filter.Expression, range.Filter.CompiledExpression, range.Filter.EquivalentExactId);
		}

		return projection;
	}

	/// <summary>
	/// Scan-count limits become engine timeouts rather than counts.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IEnumerable<QueryRow> GetFromEngine(Projection projection, object?[]? sharedColumnBuffer, RetrievalStatistics stats, CancellationToken cancel) {
		(Bound lower, Bound upper) = FlareConvert.ToKeyBounds(projection.Bounds, projection.Direction, projection.StartFromKey, projection.StartAfterKey);
		Query query = FlareConvert.ToQuery(OperatorExecutionContext.Now, lower, upper, projection.Direction, projection.Columns, projection.Predicate, projection.IndexExpression);

		return _engine.Query(query, ScanCountToTimeout(projection.MaximumToScan), ScanCountToTimeout(projection.ShortCircuitAfter), sharedColumnBuffer, stats, cancel);
	}

	/// <summary>
	/// The value is a quarter of the scan count in milliseconds, with a floor of 200. For example,
	/// 10000 gives 2500 ms, 400 gives 100 and is raised to 200, and null means no limit.
	/// </summary>
	private static TimeSpan? ScanCountToTimeout(ulong? scanCount) {
		return scanCount is not {} val
			? null
			: TimeSpan.FromMilliseconds((double)Math.Max(val / 4, 200));
	}

	/// <summary>
	/// The cache set is ordered ascending and is reversed for backward reads. Null bounds compare
	/// false in lifted comparisons, so an open bound never ends the scan. The counters on stats
	/// carry over from earlier segments.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveOptimization)]
	private static IEnumerable<StructuredEvent> GetFromCache(
		ImmutableSortedSet<StructuredEvent> cache,
		EventStoreRange range,
		RetrievalStatistics stats) {
		IEnumerable<StructuredEvent> events = range.Direction == TraversalDirection.Backward ? cache.Reverse() : cache;

		if (range.Direction == TraversalDirection.Forward) {
			if (range.Bounds.Start.HasValue) {
				// Skips events before the near bound, which is the start for forward reads and the
				// end (exclusive) for backward reads.
				events = events.SkipWhile(e => e.UtcTimestamp < range.Bounds.Start);
			}
		} else {
			if (range.Bounds.End.HasValue) {
				events = events.SkipWhile(e => e.UtcTimestamp >= range.Bounds.End);
			}
		}

		// StartAfterKey drops every event up to and including the key in traversal order.
		// StartFromKey drops events until the exact key is found and leaves the key itself, which
		// the caller then verifies.
		if (range.StartAfterKey != null) {
			Func<StructuredEvent, bool> isBeforeOrEqual = IsBeforeOrEqualInDirection(range.StartAfterKey.Value, range.Direction);
			events = events.SkipWhile(isBeforeOrEqual);
		} else if (range.StartFromKey != null) {
			events = events.SkipWhile(e => e.Key != range.StartFromKey.Value);
		}

		foreach (StructuredEvent evt in events) {
			if (range.Direction == TraversalDirection.Backward) {
				// The far bound ends the loop, so the events after it are never counted as
				// scanned.
				if (evt.UtcTimestamp < range.Bounds.Start) {
					break;
				}
			} else {
				if (evt.UtcTimestamp >= range.Bounds.End) {
					break;
				}
			}

			stats.ScannedEventCount++;
			stats.LastReadKey = evt.Key;

			if (range.Filter is null || range.Filter.Includes(evt)) {
				stats.MatchingEventCount++;
				yield return evt;
			}

			// Checked after the event is yielded, so the event that reaches the maximum is still
			// returned.
			if (range.MaximumToScan is { } max && stats.ScannedEventCount >= max) {
				stats.EndCondition = EndCondition.MaximumScanned;
				break;
			}

			// Short circuit applies only once something has matched, so a range with no matches
			// keeps scanning up to the other limits.
			if (stats.MatchingEventCount > 0 && range.ShortCircuitAfter is { } circuit && stats.ScannedEventCount >= circuit) {
				stats.EndCondition = EndCondition.ShortCircuit;
				break;
			}
		}

		// A full pass without hitting a limit records EndRange, which tells the caller to go on to
		// the next segment.
		if (stats.EndCondition == EndCondition.NotSet) {
			stats.EndCondition = EndCondition.EndRange;
		}
	}

	/// <summary>
	/// Same traversal and limits as the event overload, but projects each matching event into
	/// column values.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveOptimization)]
	private static IEnumerable<QueryRow> GetFromCache(
		ImmutableSortedSet<StructuredEvent> cache,
		Projection projection,
		object?[]? sharedColumnBuffer,
		RetrievalStatistics stats) {
		IEnumerable<StructuredEvent> events = projection.Direction == TraversalDirection.Backward ? cache.Reverse() : cache;

		if (projection.Direction == TraversalDirection.Forward) {
			if (projection.Bounds.Start.HasValue) {
				events = events.SkipWhile(e => e.UtcTimestamp < projection.Bounds.Start);
			}
		} else {
			if (projection.Bounds.End.HasValue) {
				events = events.SkipWhile(e => e.UtcTimestamp >= projection.Bounds.End);
			}
		}

		if (projection.StartAfterKey != null) {
			Func<StructuredEvent, bool> isBeforeOrEqual = IsBeforeOrEqualInDirection(projection.StartAfterKey.Value, projection.Direction);
			events = events.SkipWhile(isBeforeOrEqual);
		} else if (projection.StartFromKey != null) {
			events = events.SkipWhile(e => e.Key != projection.StartFromKey.Value);
		}

		foreach (StructuredEvent evt in events) {
			if (projection.Direction == TraversalDirection.Backward) {
				if (evt.UtcTimestamp < projection.Bounds.Start) {
					break;
				}
			} else {
				if (evt.UtcTimestamp >= projection.Bounds.End) {
					break;
				}
			}

			stats.ScannedEventCount++;
			stats.LastReadKey = evt.Key;

			if (projection.Predicate is null || projection.Predicate.Includes(evt)) {
				stats.MatchingEventCount++;
				// Reusing the shared buffer means each yielded row's values are overwritten by the
				// next match.
				object?[] columnValues = sharedColumnBuffer ?? new object?[projection.Columns.Length];
				for (int j = 0; j < projection.Columns.Length; j++) {
					columnValues[j] = projection.Columns[j].CompiledValue(evt);
				}
				yield return new QueryRow(evt.UtcTimestamp, evt.ArrivalOrder, columnValues);
			}

			if (projection.MaximumToScan is { } max && stats.ScannedEventCount >= max) {
				stats.EndCondition = EndCondition.MaximumScanned;
				break;
			}

			if (stats.MatchingEventCount > 0 && projection.ShortCircuitAfter is { } circuit && stats.ScannedEventCount >= circuit) {
				stats.EndCondition = EndCondition.ShortCircuit;
				break;
			}
		}

		if (stats.EndCondition == EndCondition.NotSet) {
			stats.EndCondition = EndCondition.EndRange;
		}
	}

	/// <summary>
	/// Wraps the projection lookup and rebuilds an event from the Data column; a true result with a
	/// null event means the id was handled but not found.
	/// </summary>
	private bool TryExactIdMatch(EventStoreRange range, RetrievalStatistics stats, out StructuredEvent? evt) {
		Projection projection = RangeToProjection(range);
		if (TryExactIdMatch(projection, stats, out QueryRow row)) {
			if (row.HasValues) {
				IReadOnlyDictionary<string, object?>? eventData = (IReadOnlyDictionary<string, object?>?)row.ColumnValues[0];
				evt = Flare.Storage.Formatting.DocumentFormat.EventFromClefMinus(eventData!, row.ArrivalOrder, row.UtcTimestamp, null);
			} else {
				evt = null;
			}

			return true;
		}

		evt = null;
		return false;
	}

	/// <summary>
	/// Returns true whenever the id lookup fully answers the request, found or not, and false when
	/// a normal scan is needed.
	/// </summary>
	private bool TryExactIdMatch(Projection projection, RetrievalStatistics stats, out QueryRow row) {
		if (stats == null) {
			throw new ArgumentNullException(nameof(stats));
		}

		row = default;
		// The fast path needs an exact-id predicate and no start keys, index expression or zero
		// scan limit; any of these falls back to scanning.
		if (projection.Predicate == null || !projection.Predicate.IsExactIdMatch(out Guid id) || projection.StartFromKey is not null || projection.StartAfterKey is not null || projection.IndexExpression is not null || projection.MaximumToScan == 0) {
			return false;
		}

		// The id encodes the event's timestamp and arrival order, so the right segment and key can
		// be found without scanning.
		StorageEvent.UnpackKey(id, out DateTime utcTimestamp, out long ordering);

		// An id outside the bounds cannot match, so no lookup is done.
		if (!projection.Bounds.Includes(utcTimestamp)) {
			stats.EndCondition = EndCondition.EndRange;
			return true;
		}

		Segment segment = _cache.GetSegment(utcTimestamp);

		// A cached segment is searched by an equivalent key; a miss leaves the row empty.
		if (segment.TryGetReadCache(out ImmutableSortedSet<StructuredEvent>? cacheSnapshot)) {
			if (cacheSnapshot.TryGetValue(StructuredEvent.EquivalentOf(id), out StructuredEvent? evt)) {
				row = new QueryRow(evt.UtcTimestamp, evt.ArrivalOrder, projection.Columns.Select(c => c.CompiledValue(evt)).ToArray());
				stats.ScannedEventCount = 1;
				stats.LastReadKey = evt.Key;
			} else {
				row = default;
			}
		} else {
			stats.UncachedSegmentsScanned = true;
			// The key range runs from the key, inclusive, to the same timestamp with ordering plus
			// one, exclusive, so it holds at most that single key.
			Query query = FlareConvert.ToQuery(OperatorExecutionContext.Now, Bound.Inclusive(FlareConvert.ToKey(utcTimestamp, ordering)), Bound.Exclusive(FlareConvert.ToKey(utcTimestamp, ordering + 1)), TraversalDirection.Forward, projection.Columns, null, null);
			row = _engine.Query(query, null, null, null, stats, CancellationToken.None).SingleOrDefault();
		}

		// Set in every answered case, so callers see the range as complete.
		stats.EndCondition = EndCondition.EndRange;
		return true;
	}

	/// <summary>
	/// Orders by timestamp, then by arrival order, both reversed for backward reads. For example,
	/// going forward from (10:00, 7), an event at (10:00, 7) or (09:59, 99) is skipped and (10:00,
	/// 8) is kept.
	/// </summary>
	private static Func<StructuredEvent, bool> IsBeforeOrEqualInDirection(Guid id, TraversalDirection direction) {
		StorageEvent.UnpackKey(id, out DateTime startTimestampUtc, out long startArrivalOrder);

		if (direction == TraversalDirection.Forward) {
			// The key itself counts as "before or equal", so it is excluded from the results.
			return e =>
				e.UtcTimestamp < startTimestampUtc || e.UtcTimestamp == startTimestampUtc && e.ArrivalOrder <= startArrivalOrder;
		}

		return e =>
			e.UtcTimestamp > startTimestampUtc || e.UtcTimestamp == startTimestampUtc && e.ArrivalOrder >= startArrivalOrder;
	}

	/// <summary>
	/// Native engine counters are combined with metrics the segment cache adds to the same object.
	/// </summary>
	EventStoreMetrics IRawStorage.GetMetrics() {
		EventStoreMetrics metrics = new() {
			NativeStorageMetrics = ((IRawStorage)this).GetNativeStorageMetrics(),
		};

		_cache.GetMetrics(metrics);

		return metrics;
	}

	/// <summary>
	/// The two-element buffer is reused for each row; Dictionary.Add throws if a metric name comes
	/// back twice.
	/// </summary>
	IReadOnlyDictionary<string, ulong> IRawStorage.GetNativeStorageMetrics() {
		Query query = new(FlareConvert.ToKey(OperatorExecutionContext.Now, 0),
			"select name, value from sys_metrics", Bound.Unbounded(), Bound.Unbounded(), Ordering.Forward, null);

		object[] columns = new object[2];

		Dictionary<string, ulong> metrics = new();
		foreach (QueryRow row in _engine.Query(query, null, null, columns, null, CancellationToken.None)) {
			metrics.Add((string)row.ColumnValues[0], Convert.ToUInt64(row.ColumnValues[1]));
		}

		return metrics;
	}

	string IRawStorage.DataFilePath => _engine.DataFilePath;

	/// <summary>
	/// Returns lazily. Only definitions that pass validation are named in the query; invalid ones
	/// are skipped silently.
	/// </summary>
	public IEnumerable<TickStorageConsumption> QueryStorageConsumption(DateTimeRangeBounds bounds, IEnumerable<IndexDefinition> indexDefinitions, CancellationToken cancel) {
		(Bound lower, Bound upper) = FlareConvert.ToKeyBounds(bounds, TraversalDirection.Forward, null, null);
		
		StringBuilder queryText = new("select buffered_bytes, unindexed_bytes, indexed_bytes, outdated_bytes from sys_ticks");
		bool first = true;
		foreach (IndexDefinition index in indexDefinitions) {
			// Valid ids are joined into a list such as " for indexes('a', 'b')". The opening text
			// is added before the first id, a separator before each later one, and the closing
			// text only if at least one id was written.
			if (ValidateIndexDefinition(index, out FilterPlan? validatedPlan, out Exception? ex)) {
				if (first) {
					queryText.Append(" for indexes('");
					first = false;
				} else {
					queryText.Append("', '");
				}
				IndexId.Format(queryText, index.Id);
			}
		}
		if (!first) {
			queryText.Append("')");
		}

		Query query = new(FlareConvert.ToKey(OperatorExecutionContext.Now, 0),
			queryText.ToString(), lower, upper, Ordering.Forward, null);

		object[] columns = new object[4];

		foreach (QueryRow row in _engine.Query(query, null, null, columns, null, cancel)) {
			yield return new TickStorageConsumption(row.UtcTimestamp,
				Convert.ToUInt64(row.ColumnValues[0]),
				Convert.ToUInt64(row.ColumnValues[1]),
				Convert.ToUInt64(row.ColumnValues[2]),
				Convert.ToUInt64(row.ColumnValues[3])
			);
		}
	}

	/// <summary>
	/// The engine returns the stream's first and last key times as ISO strings, which are parsed
	/// and converted to UTC.
	/// </summary>
	public DateTimeRangeBounds QueryStorageRange() {
		Query query = new(FlareConvert.ToKey(OperatorExecutionContext.Now, 0),
			"select seq_toisostring(seq_keyticks(start)), seq_toisostring(seq_keyticks(end)) from sys_stream_bounds", Bound.Unbounded(), Bound.Unbounded(), Ordering.Forward, null);

		object[] columns = new object[2];

		QueryRow row = _engine.Query(query, null, null, columns, null, CancellationToken.None).SingleOrDefault();
		// With no row, default bounds are returned, leaving both ends open.
		if (row.HasValues) {
			return new DateTimeRangeBounds(DateTime.Parse((string)row.ColumnValues[0]).ToUniversalTime(), DateTime.Parse((string)row.ColumnValues[1]).ToUniversalTime());
		}

		// Return { null, null };
		return default;
	}

	/// <summary>
	/// Writes the cache diagnostics, then the native metrics sorted by name, then the last recorded
	/// native panic, whose fields are written as null when there has been none.
	/// </summary>
	void IDiagnosticReporter.Report(DiagnosticReport report) {
		EventStoreMetrics metrics = ((IRawStorage)this).GetMetrics();
		_cache.ReportDiagnostics(report, metrics);

		using (DiagnosticDataSection section = report.BeginDataSection("Native Storage Metrics")) {
			foreach ((string name, ulong counter) in metrics.NativeStorageMetrics.OrderBy(m => m.Key)) {
				section.WriteData(name, counter);
			}
		}

		using (DiagnosticDataSection section = report.BeginDataSection("Last Native Storage Panic")) {
			Result.PanicException? panic = Result.LastResult.LastPanic;
			section.WriteData("Timestamp", panic?.Timestamp);
			section.WriteData("Panic", panic);
		}
	}

	/// <summary>
	/// Fixed position of this reporter among the diagnostic sections.
	/// </summary>
	int IDiagnosticReporter.Order => 30;
}
