/*
 * Wraps a native event store and exposes it as a storage engine for structured events. Writes go
 * through a write queue under an exclusive lock. Reads, queries, truncation, deletion and indexing
 * all share a reader lock and a pooled byte buffer. Whenever the native side reports the buffer is
 * too small, the buffer is swapped for a larger rented one. The range scans, deletes and queries
 * are lazy iterators that hold the read lock until enumeration ends. Index predicates whose
 * regular expressions time out are remembered and replaced by always-true predicates on later
 * indexing passes.
 */
using SerilogTimings;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using Flare.Events;
using Flare.Expressions;
using Flare.Storage.Formatting;
using Flare.Native;
using Flare.Queries;
using Flare.Certificates;
using Flare.Indexes;
using Flare.MemoryEncoding;
using Flare.Time;
using Flare.Util.Threading;

namespace Flare.Storage
{
    using Bound = Flare.Native.Bound;
    using BoundType = Flare.Native.BoundType;
    using Cursor = Flare.Native.Cursor;
    using CursorResult = Flare.Native.CursorResult;
    using NativeCancellationToken = Flare.Native.NativeCancellationToken;
    using QueryStatistics = Flare.Native.QueryStatistics;
    using Range = Flare.Native.Range;
    using Store = Flare.Native.Store;

    /// <summary>
    /// A write queue storage engine.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Add"/> and <see cref="Get"/> can be called in any order (including concurrently)
    /// except that no <see cref="Add"/> calls should be made after <see cref="Dispose"/> has been called.
    /// </para>
    /// </remarks>
    public sealed class StorageEngine : IDisposable
    {
        /// <summary>
        /// Initialises the storage engine system.
        /// </summary>
        /// <param name="logFilePath">The file path of the log file to create. If null, no logging will be performed.</param>
        public static void Init(string? logFilePath)
        {
            // Forwards the optional log path to the native engine's process-wide initialisation;
            // this touches no instance state.
            Engine.Initialize(logFilePath);
        }

        /// <summary>
        /// Starting size of every rented read buffer. The TryGetNext, TryMoveNext and TryIndexNext
        /// helpers grow it on demand.
        /// </summary>
        private const int InitialReadBufferSize = 4096;
        /// <summary>
        /// Passed to the WriteQueue constructor as its batch size limit.
        /// </summary>
        private const int WriteQueueBatchSizeLimit = 1600;
        private static readonly ArrayPool<byte> ArrayPool = ArrayPool<byte>.Shared;

        private readonly string _dataFile;
        private readonly Store _store;
        /// <summary>
        /// A single lock guards the store: Add takes it exclusively, while every read-side
        /// operation takes it shared. It is built with a five-second span, and the Acquire helpers
        /// turn a failed attempt into a FlareCapacityException.
        /// </summary>
        private readonly RwxLock _lock = new RwxLock(TimeSpan.FromSeconds(5));

        private bool _isDisposed;
        /// <summary>
        /// Add refuses to write while this is false. Standalone stores start writable, and
        /// clustered stores stay read-only until EnableWrites is called.
        /// </summary>
        private bool _writable;

        private readonly object _suppressedIndexIdsSync = new object();
        /// <summary>
        /// Ids of indexes whose predicate hit a regex match timeout. Access goes through
        /// _suppressedIndexIdsSync, because indexing passes may run on different threads.
        /// </summary>
        private readonly HashSet<Guid> _suppressedIndexIds = new HashSet<Guid>();

        /// <summary>
        /// Constructs a new <see cref="StorageEngine"/>.
        /// </summary>
        /// <param name="dataFile">The data file to use for storage.</param>
        /// <param name="enableCaching">If true, enables caching.</param>
        /// <param name="sharedCounters">Performance counters shared with the write queue.</param>
        public StorageEngine(string dataFile, bool enableCaching, PerformanceCounters sharedCounters)
            : this(true, dataFile, enableCaching, sharedCounters)
        {
        }

        /// <summary>
        /// Clustered constructor: it rejects null for the node name, listen URI, next peer URI and
        /// authentication key before delegating. The TLS certificate may be null.
        /// </summary>
        public StorageEngine(
            string dataFile,
            bool enableCaching,
            PerformanceCounters sharedCounters,
            string nodeName,
            NodeRole initialRole,
            string listenUri,
            CertificateBundle? listenTlsCertificate,
            string nextPeerUri,
            string authenticationKey)
            : this(
                false,
                dataFile,
                enableCaching,
                sharedCounters,
                nodeName ?? throw new ArgumentNullException(nameof(nodeName)),
                initialRole,
                listenUri ?? throw new ArgumentNullException(nameof(listenUri)),
                listenTlsCertificate,
                nextPeerUri ?? throw new ArgumentNullException(nameof(nextPeerUri)),
                authenticationKey ?? throw new ArgumentNullException(nameof(authenticationKey)))
        {
        }

        /// <summary>
        /// Shared constructor: standalone selects Store.OpenStandalone and makes the engine
        /// writable at once. Otherwise Store.OpenClustered is used and writes stay disabled.
        /// </summary>
        private StorageEngine(
            bool standalone,
            string dataFile,
            bool enableCaching,
            PerformanceCounters sharedCounters,
            string? nodeName = null,
            NodeRole? initialRole = null,
            string? listenUri = null,
            CertificateBundle? listenTlsCertificate = null,
            string? nextPeerUri = null,
            string? authenticationKey = null)
        {
            // The path is made absolute first, so the logged path, DataFilePath and the directory
            // derived below all agree.
            _dataFile = Path.GetFullPath(dataFile ?? throw new ArgumentNullException(nameof(dataFile)));
            // The queue is created before the store is opened, and it shares the caller's
            // write-time counter.
            _writeQueue = new WriteQueue(WriteQueueBatchSizeLimit, sharedCounters.WriteTimeMilliseconds);

            Serilog.Log.Debug("Opening storage engine on {DataFilePath}", _dataFile);

            // Path.GetDirectoryName returns null for a root path, and that case is rejected here
            // instead of reaching CreateDirectory.
            Directory.CreateDirectory(Path.GetDirectoryName(_dataFile)
                ?? throw new Exception("Data file path must be qualified."));

            if (standalone)
            {
                _writable = true;
                _store = Store.OpenStandalone(_dataFile, enableCaching);
            }
            else
            {
                _writable = false;
                // nodeName was already null-checked by the public clustered constructor, hence the
                // null-forgiving operator. initialRole is checked here because the public
                // constructor passes it through unchecked.
                _store = Store.OpenClustered(
                    _dataFile,
                    enableCaching,
                    nodeName!,
                    initialRole ?? throw new ArgumentNullException(nameof(initialRole), "A node role must be specified if not standalone."),
                    listenUri,
                    listenTlsCertificate?.Filename,
                    listenTlsCertificate?.Password,
                    nextPeerUri,
                    authenticationKey);
            }
        }

        /// <summary>
        /// Promote this node to master if possible. For more details see <see cref="Store.Promote"/>.
        /// </summary>
        public void Promote()
        {
            // Delegates entirely to the native store; the writable flag is not changed here.
            _store.Promote();
        }

        /// <summary>
        /// Enables write capabilities on this store.
        /// </summary>
        public void EnableWrites()
        {
            // _writable is a plain field, so the process-wide barrier makes the new value visible
            // to threads already running Add.
            _writable = true;
            Interlocked.MemoryBarrierProcessWide();
        }

        public string DataFilePath => _dataFile;

        /// <summary>
        /// Cleanly shuts down the storage engine and releases associated resources.
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return early, so the native store is disposed at most once.
            if (_isDisposed)
                return;

            _isDisposed = true;

            _store.Dispose();
        }

        /// <summary>
        /// Adds given events to data file.
        /// </summary>
        /// <param name="events">The events to add.</param>
        public void Add(StructuredEvent[] events)
        {
            if (events == null)
                throw new ArgumentNullException(nameof(events));

            RequireNotDisposed();

            if (!_writable)
                throw new InvalidOperationException("The store is not writable.");

            // The events are enqueued before the lock is taken. Execute then runs the queue item
            // against the store while holding the exclusive lock.
            var item = _writeQueue.Add(events);

            try
            {
                // If the lock cannot be taken, FlareCapacityException reaches the catch below like
                // any other failure.
                AcquireWriteLock();

                try
                {
                    _writeQueue.Execute(item, _store);
                }
                finally
                {
                    _lock.ReleaseWriteLock();
                }
            }
            catch
            {
                // The exception is rethrown only when Cancel reports true. When Cancel returns
                // false, the failure is swallowed and Add returns normally.
                if (_writeQueue.Cancel(item))
                    throw;
            }
        }

        /// <summary>
        /// Gets a range of events lazily.
        /// </summary>
        /// <param name="range">The range to get.</param>
        /// <param name="statistics">Optional statistics object that will be mutated as results are yielded.</param>
        /// <param name="cancel">Provides cancellation.</param>
        /// <returns>Lazy, read-only result set.</returns>
        public IEnumerable<StructuredEvent> Get(EventStoreRange range, RetrievalStatistics? statistics, CancellationToken cancel, SharedAssets? shared = null)
        {
            // This is an iterator, so this check and everything below run on the first MoveNext,
            // not when Get is called.
            RequireNotDisposed();

            // A caller-supplied statistics object accumulates across calls. The limits below
            // compare against its cumulative ScannedEventCount, including counts it carried in.
            var stats = statistics ?? new RetrievalStatistics();

            var matchedEventTime = DateTime.MinValue;
            var matchedEventArrivalOrder = 0L;

            // The starting count is recorded so the finally block can tell whether this
            // enumeration scanned anything before it sets LastReadKey.
            var initialScannedEventCount = stats.ScannedEventCount;

            // Exact-id lookup: when the filter matches one id, no start key was given, and the
            // scan limit is absent or positive, the scan is narrowed. It starts at that id's key
            // and reads at most one event.
            if (range.Filter != null
                && range.Filter.IsExactIdMatch(out var requestedId)
                && !range.StartFromKey.HasValue
                && !range.StartAfterKey.HasValue
                && (!range.MaximumToScan.HasValue || range.MaximumToScan.Value > 0))
            {
                range.MaximumToScan = 1;
                range.StartFromKey = requestedId;
            }

            byte[]? buffer = null;
            // The read lock is held from here until the enumerator is disposed or finished. A
            // consumer that stops early must dispose the enumerator (foreach does) so the finally
            // below releases it.
            AcquireReadLock();
            try
            {
                buffer = ArrayPool.Rent(InitialReadBufferSize);

                using var reader = _store.BeginRead(FlareConvert.ToReadRange(range), FlareConvert.ToOrdering(range.Direction));
                var token = PeriodicCancellationToken.ForStorageOperation(cancel);

                // buffer is passed by ref because TryGetNext may swap it for a larger rented
                // array. The finally then returns whichever array is current.
                while (TryGetNext(reader, ref buffer!, out var result))
                {
                    token.ThrowIfCancellationRequested();

                    stats.ScannedEventCount++;

                    result.GetData(out var key, out var json);
                    // These locals are declared outside the loop so the finally block can build
                    // LastReadKey from the last event decoded.
                    FlareConvert.FromUniqueTimestamp(key, out matchedEventTime, out matchedEventArrivalOrder);
                    var current = DocumentFormat.EventFromClefMinus(json, matchedEventArrivalOrder, matchedEventTime, shared);

                    // ScannedEventCount counts every event read, while MatchingEventCount counts
                    // only those the filter accepts. A null filter accepts all.
                    if (range.Filter == null || range.Filter.Includes(current))
                    {
                        stats.MatchingEventCount++;

                        yield return current;
                    }

                    // Example: with MaximumToScan = 1 from the exact-id path, the loop stops after
                    // the first event, whether or not it matched.
                    if (range.MaximumToScan.HasValue && stats.ScannedEventCount >= range.MaximumToScan.Value)
                    {
                        stats.EndCondition = EndCondition.MaximumScanned;
                        break;
                    }

                    // The short-circuit fires only once at least one match exists. Example: with
                    // ShortCircuitAfter = 100 and a first match at event 40, scanning stops when
                    // the count reaches 100.
                    if (stats.MatchingEventCount > 0
                        && range.ShortCircuitAfter.HasValue
                        && stats.ScannedEventCount >= range.ShortCircuitAfter.Value)
                    {
                        stats.EndCondition = EndCondition.ShortCircuit;
                        break;
                    }
                }

                // The forced check runs before the end condition is recorded, so a cancellation
                // arriving late surfaces as an exception rather than as EndRange.
                token.ForceThrowIfCancellationRequested();

                // A condition already set by a break above, or carried in from the caller's
                // statistics, is left unchanged.
                if (stats.EndCondition == EndCondition.NotComplete)
                    stats.EndCondition = EndCondition.EndRange;
            }
            finally
            {
                _lock.ReleaseReadLock();

                if (buffer != null)
                    ArrayPool.Return(buffer);

                // Example: if the statistics came in with 10 scanned and leave with 13, this call
                // scanned 3, so LastReadKey is set from the last decoded key. With 0 scanned it
                // keeps its previous value.
                var totalScannedEventCount = stats.ScannedEventCount - initialScannedEventCount;

                if (totalScannedEventCount != 0)
                    stats.LastReadKey = StorageEvent.MakeKey(matchedEventArrivalOrder, matchedEventTime);
            }
        }

        /// <summary>
        /// Removes the time range from the store in one native call, under the shared lock rather
        /// than the exclusive one.
        /// </summary>
        public void Truncate(DateTimeRangeBounds bounds, CancellationToken cancel)
        {
            RequireNotDisposed();

            AcquireReadLock();
            try
            {
                // A side with no value stays at default(Bound) in the native range.
                var start = default(Bound);
                var end = default(Bound);

                if (bounds.Start.HasValue)
                {
                    // The start bound is inclusive and the end bound exclusive, both keyed at
                    // arrival order 0. Example: bounds from T1 to T2 cover events at T1 but none
                    // at T2.
                    start = new Bound(BoundType.Inclusive, FlareConvert.ToKey(bounds.Start.Value, 0L));
                }

                if (bounds.End.HasValue)
                {
                    end = new Bound(BoundType.Exclusive, FlareConvert.ToKey(bounds.End.Value, 0L));
                }

                _store.Truncate(new Flare.Native.Range(start, end, null));
            }
            finally
            {
                _lock.ReleaseReadLock();
            }
        }

        /// <summary>
        /// Strict deletion: LazyRemove uses BeginDelete, and no incremental result is reported.
        /// </summary>
        public IEnumerable<StructuredEvent> LazyDelete(
            EventStoreRange range,
            CancellationToken cancel)
        {
            return LazyRemove(range, true, null, cancel);
        }

        /// <summary>
        /// Incremental deletion: the bookmark information is written into the supplied box when
        /// enumeration starts.
        /// </summary>
        public IEnumerable<StructuredEvent> LazyDeleteIncremental(
            EventStoreRange range,
            StrongBox<IncrementalDeletionResult> result,
            CancellationToken cancel)
        {
            return LazyRemove(range, false, result, cancel);
        }

        private IEnumerable<StructuredEvent> LazyRemove(
            EventStoreRange range,
            bool strict,
            StrongBox<IncrementalDeletionResult>? incrementalDeletionResult,
            CancellationToken cancel)
        {
            // Only forward, unlimited ranges are accepted. These argument checks also run lazily,
            // on the first MoveNext.
            if (range.Direction == TraversalDirection.Backward)
                throw new ArgumentException("Backward deletes are not supported.");

            if (range.MaximumToScan != null || range.ShortCircuitAfter != null)
                throw new ArgumentException("Short-circuiting deletes are not supported.");

            RequireNotDisposed();

            byte[]? buffer = null;
            AcquireReadLock();
            try
            {
                buffer = ArrayPool.Rent(InitialReadBufferSize);

                Deleter? deleter = null;
                try
                {
                    var readRange = FlareConvert.ToReadRange(range);

                    if (strict)
                    {
                        // With strict set, the native deleter covers the whole read range and no
                        // bookmark is involved.
                        deleter = _store.BeginDelete(readRange);
                    }
                    else
                    {
                        deleter = _store.BeginDeleteIncremental(readRange, out var bookmark);

                        if (incrementalDeletionResult != null)
                        {
                            // When there is no bookmark, the result has no time and its flag is
                            // true.
                            if (!bookmark.HasValue)
                            {
                                incrementalDeletionResult.Value = new IncrementalDeletionResult(default(DateTime?), true);
                            }
                            else
                            {
                                // With a bookmark, the flag is true when the caller gave no start
                                // or a start different from the bookmark time. It is false only
                                // when the requested start equals the bookmark.
                                var bookmarkTime = FlareConvert.FromBookmark(bookmark.Value);
                                var requestedStart = range.Bounds.Start;
                                incrementalDeletionResult.Value = new IncrementalDeletionResult(
                                    bookmarkTime,
                                    !requestedStart.HasValue || requestedStart.Value != bookmarkTime);
                            }
                        }
                    }

                    var token = PeriodicCancellationToken.ForStorageOperation(cancel);
                    // Deletion is decided one step late: the flag chosen for the current event is
                    // passed to the next TryMoveNext. The deleter therefore learns an event's fate
                    // only when the enumeration advances.
                    var deleteCurrent = false;

                    while (TryMoveNext(deleter, deleteCurrent, ref buffer!, out var result))
                    {
                        token.ThrowIfCancellationRequested();

                        result.GetData(out var key, out var json);
                        FlareConvert.FromUniqueTimestamp(key, out var time, out var arrivalOrder);
                        var current = DocumentFormat.EventFromClefMinus(json, arrivalOrder, time, null);

                        if (range.Filter == null || range.Filter.Includes(current))
                        {
                            // The flag is set after the yield, when the consumer asks for the next
                            // item, so an event is marked for deletion only once it has been
                            // handed out.
                            yield return current;
                            deleteCurrent = true;
                        }
                        else
                        {
                            deleteCurrent = false;
                        }
                    }

                    // Because of this forced check, a cancellation that arrives during the final
                    // steps prevents Complete.
                    token.ForceThrowIfCancellationRequested();

                    // Complete is reached only when the loop runs to its end. Abandoning
                    // enumeration or cancelling skips it, and the finally then only disposes the
                    // deleter.
                    deleter.Complete();
                }
                finally
                {
                    deleter?.Dispose();
                }
            }
            finally
            {
                _lock.ReleaseReadLock();

                if (buffer != null)
                    ArrayPool.Return(buffer);
            }
        }

        private void RequireNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(typeof(StorageEngine).FullName);
        }

        /// <summary>
        /// Reads the next event into the buffer, growing the buffer until the native reader accepts
        /// it. It returns false once the reader reports done.
        /// </summary>
        private static bool TryGetNext(Reader reader, ref byte[] buffer, out ReadResult current)
        {
            var result = reader.TryReadNext(buffer);

            while (result.IsBufferTooSmall(out var requiredBufferSize))
            {
                // Example: with a 4096-byte buffer, a 10000-byte requirement gives a new size of
                // 10000, while 5000 gives 8192. The pool may hand back a larger array.
                var newSize = Grow(buffer, requiredBufferSize);
                var previous = buffer;

                // The caller's variable is cleared before the old array goes back to the pool. If
                // Rent then throws, the caller's finally sees null and does not return the same
                // array twice.
                buffer = null;
                ArrayPool.Return(previous, clearArray: false);

                buffer = ArrayPool.Rent(newSize);
                result = reader.TryReadNext(buffer);
            }

            if (result.IsDone)
            {
                current = default;
                return false;
            }
            else
            {
                current = result;
                return true;
            }
        }

        /// <summary>
        /// Same grow-and-retry loop as TryGetNext, but against a deleter. The deleteCurrent flag is
        /// resent on each retry, so the pending decision is not lost.
        /// </summary>
        private static bool TryMoveNext(Deleter deleter, bool deleteCurrent, ref byte[] buffer, out ReadResult next)
        {
            var result = deleter.TryMoveNext(deleteCurrent, buffer);

            while (result.IsBufferTooSmall(out var requiredBufferSize))
            {
                var newSize = Grow(buffer, requiredBufferSize);
                var previous = buffer;
                buffer = null;

                ArrayPool.Return(previous, clearArray: false);

                buffer = ArrayPool.Rent(newSize);
                result = deleter.TryMoveNext(deleteCurrent, buffer);
            }

            if (result.IsDone)
            {
                next = default;
                return false;
            }
            else
            {
                next = result;
                return true;
            }
        }

        /// <summary>
        /// Same grow-and-retry loop for indexing. currentHits carries the previous event's
        /// predicate results to the native indexer on each attempt.
        /// </summary>
        private static bool TryIndexNext(Indexer indexer, Span<bool> currentHits, ref byte[] buffer, out ReadResult next)
        {
            var result = indexer.TryIndexNext(currentHits, buffer);

            while (result.IsBufferTooSmall(out var requiredBufferSize))
            {
                var newSize = Grow(buffer, requiredBufferSize);
                var previous = buffer;
                buffer = null;

                ArrayPool.Return(previous, clearArray: false);

                buffer = ArrayPool.Rent(newSize);
                result = indexer.TryIndexNext(currentHits, buffer);
            }

            if (result.IsDone)
            {
                next = default;
                return false;
            }
            else
            {
                next = result;
                return true;
            }
        }

        /// <summary>
        /// A failed exclusive acquisition surfaces to callers as a capacity error, not as a
        /// timeout.
        /// </summary>
        private void AcquireWriteLock()
        {
            if (!_lock.TryAcquireWriteLock())
                throw new FlareCapacityException("The stream is temporarily read-only.");
        }

        private void AcquireReadLock()
        {
            if (!_lock.TryAcquireReadLock())
                throw new FlareCapacityException("The stream is temporarily offline.");
        }

        /// <summary>
        /// Runs one indexing pass. It returns false when the read lock or the native indexer is
        /// unavailable, and true after a committed pass.
        /// </summary>
        public bool UpdateIndexes(IndexPredicate[] indexPredicates, CancellationToken cancel)
        {
            if (!_lock.TryAcquireReadLock())
            {
                Serilog.Log.Warning("Could not acquire read lock to perform indexing of stream");
                return false;
            }

            // Runs after the lock is taken, so the suppression set is trimmed against the
            // predicates of the pass that actually proceeds.
            indexPredicates = DisableSuppressedIndexes(indexPredicates);

            byte[]? buffer = null;
            try
            {
                // The ids are passed in predicate order. currentHits uses the same positions, so
                // hit j belongs to index id j.
                var indexIds = new Guid[indexPredicates.Length];

                for (var i = 0; i < indexPredicates.Length; i++)
                    indexIds[i] = indexPredicates[i].Id;

                if (!_store.TryBeginIndex(indexIds, out var indexerRaw))
                {
                    return false;
                }

                using (indexerRaw)
                {
                    buffer = ArrayPool.Rent(InitialReadBufferSize);
                    var currentHits = new bool[indexPredicates.Length];
                    var token = PeriodicCancellationToken.ForStorageOperation(cancel);

                    // The hits computed for an event are only passed to the native indexer on the
                    // following TryIndexNext call.
                    while (TryIndexNext(indexerRaw, currentHits, ref buffer!, out var result))
                    {
                        token.ThrowIfCancellationRequested();

                        result.GetData(out var key, out var json);
                        FlareConvert.FromUniqueTimestamp(key, out var time, out var arrivalOrder);
                        var current = DocumentFormat.EventFromClefMinus(json, arrivalOrder, time, null);

                        for (var j = 0; j < indexPredicates.Length; j++)
                        {
                            var indexPredicate = indexPredicates[j];

                            try
                            {
                                currentHits[j] = indexPredicate.Predicate.Includes(current);
                            }
                            catch (System.Text.RegularExpressions.RegexMatchTimeoutException ex)
                            {
                                // After a regex timeout the index is logged once for this event.
                                // It is then suppressed for the rest of this pass and for later
                                // passes.
                                Serilog.Log.Error(
                                    ex,
                                    "The expression {IndexPredicate} associated with index {IndexId} triggered a regular expression match timeout; the index will be ineffective",
                                    indexPredicate.Predicate.Expression.DumpFormat,
                                    indexPredicate.Id
                                    );

                                // The suppressed predicate always includes events, so this event
                                // and all later ones count as hits for that index.
                                var suppressed = indexPredicates[j] = SuppressIndex(indexPredicate);
                                currentHits[j] = suppressed.Predicate.Includes(current);
                            }
                        }
                    }

                    // Commit runs only after the loop finishes. A cancellation exception leaves
                    // the using block without committing.
                    indexerRaw.Commit();
                }

                return true;
            }
            finally
            {
                _lock.ReleaseReadLock();

                if (buffer != null)
                    ArrayPool.Return(buffer);
            }
        }

        /// <summary>
        /// Records the id so later passes disable it too, and returns an always-true predicate with
        /// the same id.
        /// </summary>
        private IndexPredicate SuppressIndex(IndexPredicate indexPredicate)
        {
            lock (_suppressedIndexIdsSync)
            {
                _suppressedIndexIds.Add(indexPredicate.Id);
            }

            return new IndexPredicate(indexPredicate.Id, FilterPlanPredicate.True);
        }

        private IndexPredicate[] DisableSuppressedIndexes(IndexPredicate[] indexPredicates)
        {
            // The array is copied so replacing entries does not alter the caller's array.
            indexPredicates = indexPredicates.ToArray();

            var activeSuppressedIndexIds = new HashSet<Guid>();

            lock (_suppressedIndexIdsSync)
            {
                for (var i = 0; i < indexPredicates.Length; i++)
                {
                    var indexPredicate = indexPredicates[i];

                    if (_suppressedIndexIds.Contains(indexPredicate.Id))
                    {
                        activeSuppressedIndexIds.Add(indexPredicate.Id);

                        indexPredicates[i] = new IndexPredicate(indexPredicate.Id, FilterPlanPredicate.True);
                    }
                }

                // we've made sure everything we can is now disabled until
                // the next indexing cycle; any suppressed indexes that
                // weren't in this indexing pass are (re-)enabled as normal
                _suppressedIndexIds.IntersectWith(activeSuppressedIndexIds);
            }

            return indexPredicates;
        }

        /// <summary>
        /// Assigned once in the constructor and used by Add to enqueue and execute batches.
        /// </summary>
        private readonly WriteQueue _writeQueue;

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public IEnumerable<QueryRow> Query(Native.Query query, TimeSpan? pageTimeLimit, TimeSpan? pageTimeLimitAfterHit, object?[]? sharedColumnBuffer, RetrievalStatistics? statistics, CancellationToken cancel, SharedAssets? shared = null)
        {
            RequireNotDisposed();

            var stats = statistics ?? new RetrievalStatistics();
            var queryStatistics = default(QueryStatistics);

            var isTimeout = false;
            var isLimitAfterHitActive = false;
            // The page source is linked to the caller's token, so either the caller's cancellation
            // or the page timer cancels the native query.
            using var pageTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            if (pageTimeLimit != null)
                pageTokenSource.CancelAfter(pageTimeLimit.Value);

            byte[]? buffer = null;
            AcquireReadLock();
            try
            {
                buffer = ArrayPool.Rent(InitialReadBufferSize);

                using var cancelToken = NativeCancellationToken.CreateLinked(pageTokenSource.Token);
                var cursor = _store.BeginQuery(query, cancelToken);

                try
                {
                    // A canceled result ends the page as a timeout without throwing. Whether the
                    // caller cancelled is checked after the cursor closes.
                    while (TryGetNext(cursor, ref buffer!, out var result))
                    {
                        if (result.IsOperationCanceled)
                        {
                            isTimeout = true;
                            break;
                        }

                        if ((pageTimeLimitAfterHit != null) && !isLimitAfterHitActive)
                        {
                            // CancelAfter reschedules the existing timer, so the first row
                            // restarts the clock with the after-hit limit. This happens only once
                            // per query.
                            pageTokenSource.CancelAfter(pageTimeLimitAfterHit.Value);
                            isLimitAfterHitActive = true;
                        }

                        result.GetRow(out var key, out var row);

                        // When a shared buffer is given, every row is written into that same
                        // array. The caller must use each row's values before advancing, and the
                        // buffer length sets how many columns are read.
                        var columns = sharedColumnBuffer ?? new object?[row.CountColumns()];

                        for (int i = 0; i < columns.Length; ++i)
                        {
                            // Columns are taken in order. If the row runs out before the array is
                            // full, ThrowMissingColumn raises an InvalidDataException.
                            if (!row.TryGetColumn(out var offset, out var length))
                                ThrowMissingColumn();

                            // Values are decoded from the current buffer, which the next
                            // TryGetNext may replace. Decoding them here, before the yield, keeps
                            // them independent of it.
                            columns[i] = Serializer.DeserializeValue(buffer, offset, length, shared);
                        }

                        FlareConvert.FromUniqueTimestamp(key, out var recordTime, out var recordIndex);

                        yield return new QueryRow(recordTime, recordIndex, columns);
                    }
                }
                finally
                {
                    try
                    {
                        // Any error from Close is swallowed. queryStatistics then stays default,
                        // and no counts or LastReadKey are added below.
                        queryStatistics = cursor.Close();
                    }
                    catch
                    {
                    }
                }

                // The page source is linked to the caller's token, so a caller cancellation also
                // shows up as IsOperationCanceled. Checking the caller's token here makes it throw
                // instead of being reported as a timeout.
                cancel.ThrowIfCancellationRequested();

                if (isTimeout)
                {
                    // Timeout_MatchHit means the after-hit limit was active, so at least one row
                    // had been produced before time ran out.
                    stats.EndCondition = isLimitAfterHitActive
                        ? EndCondition.Timeout_MatchHit
                        : EndCondition.Timeout;
                }
                else
                {
                    if (stats.EndCondition == EndCondition.NotComplete)
                        stats.EndCondition = EndCondition.EndRange;
                }
            }
            finally
            {
                _lock.ReleaseReadLock();

                if (buffer != null)
                    ArrayPool.Return(buffer);

                // The key arrives in native unique-timestamp form and is converted to the engine's
                // key format. Counts are added to any totals the caller's statistics already hold.
                if (queryStatistics.LastReadKey.HasValue)
                {
                    FlareConvert.FromUniqueTimestamp(queryStatistics.LastReadKey.Value, out var time, out var arrivalOrder);
                    stats.LastReadKey = StorageEvent.MakeKey(arrivalOrder, time);
                }

                stats.ScannedEventCount += queryStatistics.ScanCount;
                stats.MatchingEventCount += queryStatistics.HitCount;
            }
        }

        /// <summary>
        /// Kept as a separate method so the throw stays out of the inlined query loop.
        /// </summary>
        private static void ThrowMissingColumn()
        {
            throw new InvalidDataException("Missing column.");
        }

        /// <summary>
        /// Doubles the current length, or jumps straight to the required size when that is larger.
        /// </summary>
        private static int Grow(byte[] currentAllocation, int minimumRequired)
        {
            return Math.Max(currentAllocation.Length * 2, minimumRequired);
        }

        /// <summary>
        /// Cursor overload of the grow-and-retry loop used by Query. Its canceled results come back
        /// as ordinary results and are checked by Query.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static bool TryGetNext(Cursor cursor, ref byte[] buffer, out CursorResult current)
        {
            var result = cursor.TryMoveNext(buffer);

            while (result.IsBufferTooSmall(out var requiredBufferSize))
            {
                var newSize = Grow(buffer, requiredBufferSize);
                var previous = buffer;
                buffer = null;

                ArrayPool.Return(previous, clearArray: false);

                buffer = ArrayPool.Rent(newSize);
                result = cursor.TryMoveNext(buffer);
            }

            if (result.IsDone)
            {
                current = default;
                return false;
            }
            else
            {
                current = result;
                return true;
            }
        }

        public void MakeReadOnly()
        {
            // Delegates to the native store. The engine's own writable flag is left as it was.
            _store.MakeReadOnly();
        }

        /// <summary>
        /// If this node is in the role of master, relinquish mastership. For more details see <see cref="Store.RelinquishLeadership"/>.
        /// </summary>
        public void RelinquishLeadership()
        {
            _store.RelinquishLeadership();
        }

        /// <summary>
        /// Attempts to accept leadership. For more details see <see cref="Store.TryAcceptLeadership(NativeCancellationToken)"/>.
        /// </summary>
        public bool TryAcceptLeadership(CancellationToken cancellationToken)
        {
            // The linked native token wraps the managed token for the duration of the call and is
            // disposed afterwards.
            using (var nct = NativeCancellationToken.CreateLinked(cancellationToken))
                return _store.TryAcceptLeadership(nct);
        }
    }
}
