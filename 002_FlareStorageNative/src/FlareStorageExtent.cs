/*
 * Serves one extent's events from a native store kept in a single data file, opened at
 * construction when the file exists and otherwise on the first Add. Add serializes writers with
 * the write half of an RwxLock, while Get, Truncate, the delete and drain enumerations and
 * UpdateIndexes share the read half, so writes and reads can overlap. TryCompact holds the write
 * lock and then the exclusive lock, which waits out readers, before it removes an empty extent's
 * store and folder.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Flare.Events;
using Flare.Events.Indexes;
using Flare.Events.MemoryEncoding;
using Flare.Storage.Extents;
using Flare.Storage.Native.Formatting;
using Flare.Time;
using Flare.Util.Threading;
using Serilog;

namespace Flare.Storage.Native
{
    using Bound = Flare.Native.Bound;
    using BoundType = Flare.Native.BoundType;
    using Deleter = Flare.Native.Deleter;
    using Indexer = Flare.Native.Indexer;
    using Ordering = Flare.Native.Ordering;
    using Range = Flare.Native.Range;
    using ReadResult = Flare.Native.ReadResult;
    using Reader = Flare.Native.Reader;
    using Store = Flare.Native.Store;

    internal class FlareStorageExtent : StorageExtent
    {
        /// <summary>
        /// Starting size of each rented read buffer; the Try helpers swap in a larger array when a
        /// record needs more, so bigger records still read.
        /// </summary>
        private const int InitialReadBufferSize = 4096;
        private static readonly ArrayPool<byte> ArrayPool = ArrayPool<byte>.Shared;

        private readonly string _dataFile;
        /// <summary>
        /// Each attempt waits up to five seconds, and a timeout surfaces as a
        /// FlareCapacityException or a false return.
        /// </summary>
        private readonly RwxLock _lock = new RwxLock(TimeSpan.FromSeconds(5));

        private readonly WriteQueue _writeQueue = new WriteQueue(1600);

        /// <summary>
        /// Null until a data file exists; volatile because HasStorage reads it without any lock and
        /// TryCompact resets it.
        /// </summary>
        private volatile Store _store;
        private bool _isDisposed;

        public FlareStorageExtent(IStorageEngine storageEngine, ExtentRange range, string dataFile)
        {
            _dataFile = Path.GetFullPath(dataFile ?? throw new ArgumentNullException(nameof(dataFile)));
            StorageEngine = storageEngine ?? throw new ArgumentNullException(nameof(storageEngine));
            Range = range;

            if (File.Exists(_dataFile)) OpenStore();
        }

        private void OpenStore()
        {
            Log.Debug("Opening Flare extent on {DataFilePath}", _dataFile);

            // Recreated here because TryCompact deletes the folder with the file, and a later Add
            // reopens the store through this method.
            Directory.CreateDirectory(Path.GetDirectoryName(_dataFile));
            _store = Store.OpenStandalone(_dataFile, enableCaching: false);
        }

        public override void Dispose()
        {
            if (_isDisposed) return;

            _isDisposed = true;
            _store?.Dispose();
        }

        public override ExtentRange Range { get; }

        public override IStorageEngine StorageEngine { get; }

        public override string TargetPath => Path.GetDirectoryName(_dataFile);

        public override bool HasStorage => _store != null;

        public override void Add(StructuredEvent[] events, bool lazyFlush)
        {
            if (events == null) throw new ArgumentNullException(nameof(events));

            RequireNotDisposed();

            // Events are enqueued before the write lock is taken; once the lock is held, Execute
            // receives this entry together with the store.
            var queuedWrite = _writeQueue.Add(events);

            try
            {
                AcquireWriteLock();

                try
                {
                    // An extent built without a data file gets its store on the first write, under
                    // the write lock so two writers cannot both open it.
                    if (_store == null) OpenStore();

                    _writeQueue.Execute(queuedWrite, _store);
                }
                finally
                {
                    _lock.ReleaseWriteLock();
                }
            }
            catch
            {
                // A failure is rethrown only when Cancel returns true for this entry; otherwise
                // Add returns normally.
                if (_writeQueue.Cancel(queuedWrite)) throw;
            }
        }

        /// <summary>
        /// As an iterator, nothing here, not even the disposed check or lock acquisition, runs
        /// until enumeration starts; the read lock is then held across every yield until it ends or
        /// the enumerator is disposed.
        /// </summary>
        public override IEnumerable<StructuredEvent> Get(EventStoreRange range, RetrievalStatistics statistics, CancellationToken cancel, SharedAssets shared)
        {
            RequireNotDisposed();

            var stats = statistics ?? new RetrievalStatistics();
            // Statistics may be shared across calls, so this call's own scan count is the
            // difference from this base, which decides below whether LastReadKey is updated.
            var scannedAtBase = stats.ScannedEventCount;
            long offset = 0;
            DateTime timestamp = default;

            // Exact-id lookup: with no resume key and a scan limit that is unset or positive, the
            // read starts at the id's key and stops after one scanned event.
            if (range.Filter != null && range.Filter.IsExactIdMatch(out var id) && range.StartFromKey == null && range.StartAfterKey == null && (range.MaximumToScan == null || range.MaximumToScan > 0))
            {
                range.MaximumToScan = 1;
                range.StartFromKey = id;
            }

            byte[] buffer = null;

            AcquireReadLock();

            try
            {
                if (_store == null)
                {
                    stats.EndCondition = EndCondition.EndOfStream;
                    yield break;
                }

                buffer = ArrayPool.Rent(InitialReadBufferSize);

                using (var enumerator = _store.BeginRead(range.ToReadRange(), range.Direction.ToOrdering()))
                {
                    var ct = PeriodicCancellationToken.ForStorageOperation(cancel);

                    while (TryGetNext(enumerator, ref buffer, out var current))
                    {
                        ct.ThrowIfCancellationRequested();
                        stats.ScannedEventCount++;
                        current.GetData(out var key, out var data);
                        FlareConvert.FromUniqueTimestamp(key, out timestamp, out offset);
                        var @event = DocumentFormat.EventFromClefMinus(data, offset, timestamp, shared);
                        if (range.Filter == null || range.Filter.Includes(@event))
                        {
                            stats.MatchingEventCount++;
                            yield return @event;
                        }

                        // Compared against the cumulative count, including earlier calls sharing
                        // these statistics, and checked after the yield so a matching last event
                        // is still delivered; in the exact-id case max is 1.
                        if (range.MaximumToScan is ulong max && stats.ScannedEventCount >= max)
                        {
                            stats.EndCondition = EndCondition.ScanLimitReached;
                            break;
                        }

                        // Stops once at least one event matched and the scan count reached
                        // ShortCircuitAfter; with 100 and a match at the 40th event, the loop ends
                        // after the 100th record.
                        if (stats.MatchingEventCount == 0 || !(range.ShortCircuitAfter is ulong min) || stats.ScannedEventCount < min) continue;

                        stats.EndCondition = EndCondition.ShortCircuit;
                        break;
                    }

                    // Called once more after the loop ends, by exhaustion or by a break, and
                    // before EndCondition falls back to EndOfStream.
                    ct.ForceThrowIfCancellationRequested();

                    if (stats.EndCondition == EndCondition.Unknown) stats.EndCondition = EndCondition.EndOfStream;
                }
            }
            finally
            {
                _lock.ReleaseReadLock();
                // Returns whichever array is current, since the Try helpers may have replaced the
                // original through ref.
                if (buffer != null) ArrayPool.Return(buffer);

                // So we include the last key of the last scanned object so we can resume.
                if (stats.ScannedEventCount - scannedAtBase != 0)
                    stats.LastReadKey = StorageEvent.MakeKey(offset, timestamp);
            }
        }

        /// <summary>
        /// Runs under the shared read lock rather than the write lock, and does nothing when no
        /// data file exists.
        /// </summary>
        public override void Truncate(DateTimeRangeBounds bounds, CancellationToken cancel)
        {
            RequireNotDisposed();
            AcquireReadLock();

            try
            {
                if (_store == null) return;

                // Both keys use offset 0, with an inclusive start and exclusive end: start S and
                // end E give [key(S, 0), key(E, 0)); a missing side passes a default Bound.
                var start = bounds.Start.HasValue
                    ? new Bound(BoundType.Inclusive, FlareConvert.ToKey(bounds.Start.Value, 0))
                    : default;

                var end = bounds.End.HasValue
                    ? new Bound(BoundType.Exclusive, FlareConvert.ToKey(bounds.End.Value, 0))
                    : default;

                _store.Truncate(new Range(start, end, null));
            }
            finally
            {
                _lock.ReleaseReadLock();
            }
        }

        public override IEnumerable<StructuredEvent> LazyDelete(EventStoreRange range, CancellationToken cancel)
        {
            return LazyRemove(range, true, null, cancel);
        }

        public override IEnumerable<StructuredEvent> LazyDrain(EventStoreRange range, StrongBox<DrainResult> result, CancellationToken cancel)
        {
            return LazyRemove(range, false, result, cancel);
        }

        /// <summary>
        /// Also an iterator, so the argument checks below throw only when enumeration starts, not
        /// when LazyDelete or LazyDrain is called.
        /// </summary>
        private IEnumerable<StructuredEvent> LazyRemove(EventStoreRange range, bool strict, StrongBox<DrainResult> drainResult, CancellationToken cancel)
        {
            if (range.Direction == TraversalDirection.Backward) throw new ArgumentException("Backward deletes are not supported.");
            if (range.MaximumToScan != null || range.ShortCircuitAfter != null) throw new ArgumentException("Short-circuiting deletes are not supported.");

            RequireNotDisposed();

            byte[] buffer = null;

            AcquireReadLock();

            try
            {
                if (_store == null) yield break;

                buffer = ArrayPool.Rent(InitialReadBufferSize);

                Deleter enumerator = null;

                try
                {
                    var readRange = range.ToReadRange();

                    switch (strict)
                    {
                        case true:
                            enumerator = _store.BeginDelete(readRange);
                            break;

                        default:
                            enumerator = _store.BeginDeleteIncremental(readRange, out var lastDrained);

                            // With no earlier bookmark the result carries a null timestamp and
                            // true; otherwise the bookmark's timestamp and whether it differs from
                            // the requested range start.
                            if (drainResult != null)
                                if (lastDrained == null) drainResult.Value = new DrainResult(null, true);
                                else
                                {
                                    var lastTimestamp = lastDrained.Value.FromBookmark();
                                    drainResult.Value = new DrainResult(lastTimestamp, range.Bounds.Start != lastTimestamp);
                                }

                            break;
                    }

                    var ct = PeriodicCancellationToken.ForStorageOperation(cancel);

                    // Each TryMoveNext call carries the decision made for the record returned by
                    // the previous call; the first call passes false since no record has been seen
                    // yet.
                    var deleteCurrent = false;

                    while (TryMoveNext(enumerator, deleteCurrent, ref buffer, out var next))
                    {
                        ct.ThrowIfCancellationRequested();
                        next.GetData(out var key, out var data);
                        FlareConvert.FromUniqueTimestamp(key, out var timestamp, out var offset);

                        var current = DocumentFormat.EventFromClefMinus(data, offset, timestamp, null);

                        if (range.Filter == null || range.Filter.Includes(current))
                        {
                            // Set only after the consumer resumes from this yield; if it stops
                            // here, the matched record's true flag never reaches the deleter.
                            yield return current;
                            deleteCurrent = true;
                        }
                        else
                        {
                            deleteCurrent = false;
                        }
                    }

                    ct.ForceThrowIfCancellationRequested();
                    // Reached only when the loop runs out without cancellation; an early stop or
                    // any exception just disposes the deleter below.
                    enumerator.Complete();
                }
                finally
                {
                    enumerator?.Dispose();
                }
            }
            finally
            {
                _lock.ReleaseReadLock();
                if (buffer != null) ArrayPool.Return(buffer);
            }
        }

        private void RequireNotDisposed()
        {
            if (_isDisposed) throw new ObjectDisposedException(typeof(FlareStorageExtent).FullName);
        }

        /// <summary>
        /// Retries the same read with a larger pooled array while the reader reports a required
        /// length; a 10,000-byte record against the 4,096-byte buffer returns that array, rents at
        /// least 10,000 bytes and reads again.
        /// </summary>
        private static bool TryGetNext(Reader reader, ref byte[] buffer, out ReadResult current)
        {
            var result = reader.TryReadNext(buffer);

            while (result.IsBufferTooSmall(out var requiredLength))
            {
                var oldBuffer = buffer;
                // Cleared before Return so that, if Rent then throws, the caller's finally does
                // not return the same array to the pool twice.
                buffer = null;
                ArrayPool.Return(oldBuffer);
                buffer = ArrayPool.Rent(requiredLength);
                result = reader.TryReadNext(buffer);
            }

            if (result.IsDone)
            {
                current = default;
                return false;
            }

            current = result;
            return true;
        }

        /// <summary>
        /// Same growth loop as TryGetNext, passing deleteCurrent on every retry so the pending
        /// decision is kept while the buffer grows.
        /// </summary>
        private static bool TryMoveNext(Deleter deleter, bool deleteCurrent, ref byte[] buffer, out ReadResult next)
        {
            var result = deleter.TryMoveNext(deleteCurrent, buffer);

            while (result.IsBufferTooSmall(out var requiredLength))
            {
                var oldBuffer = buffer;
                buffer = null;
                ArrayPool.Return(oldBuffer);
                buffer = ArrayPool.Rent(requiredLength);
                result = deleter.TryMoveNext(deleteCurrent, buffer);
            }

            if (result.IsDone)
            {
                next = default;
                return false;
            }

            next = result;
            return true;
        }

        private static bool TryIndexNext(Indexer indexer, Span<bool> currentHits, ref byte[] buffer, out ReadResult next)
        {
            var result = indexer.TryIndexNext(currentHits, buffer);

            while (result.IsBufferTooSmall(out var requiredLength))
            {
                var oldBuffer = buffer;
                buffer = null;
                ArrayPool.Return(oldBuffer);
                buffer = ArrayPool.Rent(requiredLength);
                result = indexer.TryIndexNext(currentHits, buffer);
            }

            if (result.IsDone)
            {
                next = default;
                return false;
            }

            next = result;
            return true;
        }

        /// <summary>
        /// Returns true when the extent has no storage or still holds an event, and false when the
        /// write lock times out or the extent was empty, whether or not its folder was removed.
        /// </summary>
        public bool TryCompact(bool full)
        {
            Log.Debug("Checking fill status of extent {ExtentRange}", Range);
            // The write lock keeps Add from inserting while emptiness is checked and the store is
            // torn down.
            if (!_lock.TryAcquireWriteLock())
            {
                Log.Warning("Could not acquire write lock to check fill status of extent {ExtentRange}", Range);
                return false;
            }

            byte[] buffer = null;

            try
            {
                if (!HasStorage)
                {
                    Log.Debug("Extent has no storage, skipping fill check");
                    return true;
                }

                buffer = ArrayPool.Rent(InitialReadBufferSize);

                using (var enumerator = _store.BeginRead(FlareConvert.ToReadRange(new EventStoreRange()), Ordering.Forward))
                {
                    if (TryGetNext(enumerator, ref buffer, out _)) return true;
                }

                // The exclusive lock waits for readers in Get, Truncate, LazyRemove and
                // UpdateIndexes to leave before the store is disposed, and it requires the write
                // lock already held here.
                if (_lock.TryAcquireExclusiveLock())
                {
                    Log.Information("Acquired exclusive lock to remove data file");
                    try
                    {
                        _store.Dispose();
                        _store = null;
                        var extentFolder = Path.GetDirectoryName(_dataFile);
                        Log.Information("Deleting empty extent folder {ExtentFolderPath}", extentFolder);
                        Directory.Delete(extentFolder, true);
                    }
                    finally
                    {
                        _lock.ReleaseExclusiveLock();
                    }
                }
                else
                {
                    Log.Warning("Could not acquire exclusive lock to remove data file");
                }
            }
            finally
            {
                _lock.ReleaseWriteLock();
                if (buffer != null) ArrayPool.Return(buffer);
            }

            return false;
        }

        private void AcquireWriteLock()
        {
            if (!_lock.TryAcquireWriteLock()) throw new FlareCapacityException($"The {FlareStorageEngine.Id} extent {Range} is temporarily read-only.");
        }

        private void AcquireReadLock()
        {
            if (!_lock.TryAcquireReadLock()) throw new FlareCapacityException($"The {FlareStorageEngine.Id} extent {Range} is temporarily offline.");
        }

        /// <summary>
        /// Returns true only after the indexer commits; false when the read lock times out, there
        /// is no storage, or TryBeginIndex declines.
        /// </summary>
        public bool UpdateIndexes(IndexPredicate[] indexPredicates, CancellationToken cancel)
        {
            Log.Debug("Checking index status of extent {ExtentRange}", Range);

            if (!_lock.TryAcquireReadLock())
            {
                Log.Warning("Could not acquire read lock to perform indexing of extent {ExtentRange}", Range);
                return false;
            }

            byte[] buffer = null;

            try
            {
                if (!HasStorage)
                {
                    Log.Debug("Extent has no storage, skipping indexing");
                    return false;
                }

                var indexIds = new Guid[indexPredicates.Length];
                for (var i = 0; i < indexPredicates.Length; i++) indexIds[i] = indexPredicates[i].Id;

                if (!_store.TryBeginIndex(indexIds, out var indexer)) return false;

                using (indexer)
                {
                    buffer = ArrayPool.Rent(InitialReadBufferSize);

                    // All false on the first call; each later call carries the hits for the
                    // previous record, such as {true, false} when only the first of two predicates
                    // matched it.
                    var currentHits = new bool[indexPredicates.Length];
                    var ct = PeriodicCancellationToken.ForStorageOperation(cancel);

                    while (TryIndexNext(indexer, currentHits, ref buffer, out var next))
                    {
                        ct.ThrowIfCancellationRequested();

                        next.GetData(out var key, out var data);

                        FlareConvert.FromUniqueTimestamp(key, out var timestamp, out var offset);

                        var current = DocumentFormat.EventFromClefMinus(data, offset, timestamp, null);

                        for (var i = 0; i < indexPredicates.Length; i++) currentHits[i] = indexPredicates[i].Predicate.Includes(current);
                    }

                    // Reached only when the loop ends without an exception; otherwise the using
                    // block just disposes the indexer.
                    indexer.Commit();
                }

                return true;
            }
            finally
            {
                _lock.ReleaseReadLock();
                if (buffer != null) ArrayPool.Return(buffer);
            }
        }
    }
}
