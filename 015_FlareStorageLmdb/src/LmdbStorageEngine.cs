/*
 * Stores structured events in one LMDB environment per extent, keyed by timestamp and arrival
 * order so that the byte order of keys follows time order. LmdbStorageEngine only creates extents
 * and forwards compaction to them. In LmdbStorageExtent, Add compresses events with Snappy under
 * 16-byte keys, and Get and LazyDelete walk a cursor from a position chosen by
 * MoveToFirstCandidate until a stop condition. Every access goes through one RwxLock: writes take
 * its write lock, reads take its read lock, and compaction adds the exclusive lock to swap files.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Flare.Events;
using Flare.Events.Indexes;
using Flare.Events.MemoryEncoding;
using Flare.Storage.Extents;
using Flare.Storage.Lmdb.Formatting;
using Flare.Util.Threading;
using LightningDB;
using Serilog;
using IronSnappy;

namespace Flare.Storage.Lmdb
{
    /// <summary>
    /// Holds only the map size limit handed to every extent it creates; indexes are not supported,
    /// so UpdateIndexes always reports false.
    /// </summary>
    public class LmdbStorageEngine : IStorageEngine
    {
        #region Construction and startup

        /// <summary>
        /// Upper bound in bytes for each extent's LMDB map, applied as MapSize both when an extent
        /// opens its environment and when compaction builds the replacement file.
        /// </summary>
        private readonly long _maximumExtentBytes;

        public LmdbStorageEngine(long maximumExtentBytes)
        {
            _maximumExtentBytes = maximumExtentBytes;
        }

        public static string Id => "LMDB";
        string IStorageEngine.Id => Id;

        /// <summary>
        /// Name of the data file inside each extent directory; compaction also gives its temporary
        /// copy this name.
        /// </summary>
        public string ExtentDataFileName => "data.mdb";

        /// <summary>
        /// instanceName is not used; the new extent opens its environment only if dataFile already
        /// exists.
        /// </summary>
        public StorageExtent CreateExtent(ExtentRange range, string dataFile, string instanceName = null) =>
            new LmdbStorageExtent(this, range, dataFile, _maximumExtentBytes);

        /// <summary>
        /// Casts to LmdbStorageExtent, so an extent from another engine throws
        /// InvalidCastException; cancel and full are ignored and the result is that of the extent's
        /// own TryCompact.
        /// </summary>
        public bool TryCompact(StorageExtent extent, CancellationToken cancel, bool full = false)
        {
            var ex = (LmdbStorageExtent)extent;
            return ex.TryCompact();
        }

        public bool UpdateIndexes(StorageExtent extent, IndexPredicate[] indexPredicates, CancellationToken cancel)
        {
            // Indexes not used
            return false;
        }

        #endregion
    }

    /// <summary>
    /// One extent whose events live in a single LMDB database in the directory of _dataFile. _env
    /// is null until the data file exists or the first Add creates it, and becomes null again when
    /// compaction finds the extent empty and deletes its folder.
    /// </summary>
    internal class LmdbStorageExtent : StorageExtent
    {
        #region Construction and startup

        private static readonly ArrayPool<byte> Buffers = ArrayPool<byte>.Shared;
        private readonly long _maximumExtentBytes;
        private readonly string _dataFile;
        /// <summary>
        /// Number of matching keys LazyDelete gathers before removing them in one write transaction
        /// and yielding them.
        /// </summary>
        private const int DeletionBatchSize = 10000;

        public LmdbStorageExtent(IStorageEngine storageEngine, ExtentRange range, string dataFile, long maximumExtentBytes)
        {
            _maximumExtentBytes = maximumExtentBytes;
            // Stored as a full path because TargetPath, lock.mdb and the compaction temp folder
            // are all derived from its directory.
            _dataFile = Path.GetFullPath(dataFile ?? throw new ArgumentNullException(nameof(dataFile)));
            StorageEngine = storageEngine ?? throw new ArgumentNullException(nameof(storageEngine));
            Range = range;

            // A missing file leaves HasStorage false without creating anything on disk; Add opens
            // the environment on the first write.
            if (File.Exists(_dataFile))
                OpenEnvironment();
        }

        /// <summary>
        /// LMDB is given the containing directory, not the file, and MapSize caps how large the
        /// database can grow. NoThreadLocalStorage lets a read transaction be used without binding
        /// it to the opening thread, as when an iterator holding one resumes on another thread.
        /// </summary>
        private void OpenEnvironment()
        {
            Log.Debug("Opening LMDB extent on {DataFilePath}", _dataFile);
            _env = new LightningEnvironment(Path.GetDirectoryName(_dataFile))
            {
                MapSize = _maximumExtentBytes
            };
            _env.Open(EnvironmentOpenFlags.NoThreadLocalStorage, UnixAccessMode.Default);
        }

        #endregion
        #region Disposal

        /// <summary>
        /// volatile because readers test it holding only the read lock, while compaction swaps it
        /// under the exclusive lock.
        /// </summary>
        private volatile LightningEnvironment _env;
        private bool _isDisposed;

        /// <summary>
        /// Disposes the environment once; afterwards Add and Get throw ObjectDisposedException
        /// through RequireNotDisposed.
        /// </summary>
        public override void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                _env?.Dispose();
            }
        }

        #endregion
        #region Extent overrides

        /// <summary>
        /// Starts true so the first compaction after startup always rewrites the file; DeleteNoSync
        /// sets it and a successful compaction clears it.
        /// </summary>
        private bool _compactionCandidate = true;
        private readonly RwxLock _lock = new RwxLock(TimeSpan.FromSeconds(15));

        public override ExtentRange Range { get; }
        public override IStorageEngine StorageEngine { get; }
        public override string TargetPath => Path.GetDirectoryName(_dataFile);
        public override bool HasStorage => _env != null;

        /// <summary>
        /// All events go into one write transaction, so if any element is null the exception
        /// escapes before Commit and none of the batch is stored. With lazyFlush, NoMetaSync skips
        /// the metadata sync on commit, leaving the durability of the latest commit to a later
        /// flush.
        /// </summary>
        public override void Add(StructuredEvent[] events, bool lazyFlush)
        {
            if (events == null) throw new ArgumentNullException(nameof(events));
            RequireNotDisposed();

            var beginFlags = lazyFlush ? TransactionBeginFlags.NoMetaSync : TransactionBeginFlags.None;
            AcquireWriteLock();
            try
            {
                // The first write into an extent without a file creates the LMDB files here, under
                // the write lock so only one thread opens the environment.
                if (_env == null)
                    OpenEnvironment();

                using (var tx = _env.BeginTransaction(beginFlags))
                using (var db = tx.OpenDatabase())
                {
                    foreach (var raw in events)
                    {
                        if (raw == null) throw new ArgumentException("Events array may not contain null.");
                        var compressed = Snappy.Encode(DocumentFormat.EventToClefMinus(raw));
                        // Put overwrites any value already under this key, so two events with the
                        // same timestamp and arrival order keep only the later one.
                        var key = ToKey(raw.UtcTimestamp, raw.ArrivalOrder);
                        tx.Put(db, key, compressed);
                    }

                    tx.Commit();
                }
            }
            finally { _lock.ReleaseWriteLock(); }
        }

        /// <summary>
        /// Iterator: the read lock and read-only transaction are taken on the first MoveNext and
        /// held until enumeration finishes or the enumerator is disposed. Statistics are updated as
        /// it goes, and the finally block sets LastReadKey from the last key visited.
        /// </summary>
        public override IEnumerable<StructuredEvent> Get(EventStoreRange range, RetrievalStatistics statistics, CancellationToken cancel, SharedAssets shared)
        {
            RequireNotDisposed();
            var s = statistics ?? new RetrievalStatistics();

            long lastReadArrivalOrder = 0;
            DateTime lastReadTimestamp = DateTime.MinValue;
            ulong initialReadCount = 0;
            s.ScannedEventCount = 0;

            var exactId = default(Guid);
            // An exact-id filter with no explicit cursor position becomes a point lookup, because
            // the id is itself a packed key: the scan starts at that key and stops after one
            // event. This writes into the caller's range; a MaximumToScan of zero skips the
            // rewrite.
            if (range.Filter != null && range.Filter.IsExactIdMatch(out exactId))
            {
                if (!range.StartFromKey.HasValue && !range.StartAfterKey.HasValue && (!range.MaximumToScan.HasValue || range.MaximumToScan > 0))
                {
                    range.MaximumToScan = 1;
                    range.StartFromKey = exactId;
                }
            }

            AcquireReadLock();
            try
            {
                // No data file yet, so the extent holds nothing for this range.
                if (_env == null)
                {
                    s.EndCondition = EndCondition.MaximumRangeReached;
                    yield break;
                }

                using (var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly))
                using (var db = tx.OpenDatabase())
                using (var cur = tx.CreateCursor(db))
                {
                    var havePos = MoveToFirstCandidate(cur, range);
                    // Forward scans stop at the first key at or after Bounds.End and backward
                    // scans at the first key before Bounds.Start, giving the half-open window
                    // [Start, End) that MoveToFirstCandidate also uses.
                    DateTime? limitTimestamp = GetLimitTimestamp(range);

                    var pcc = PeriodicCancellationToken.ForStorageOperation(cancel);
                    while (havePos)
                    {
                        pcc.ThrowIfCancellationRequested();

                        var pair = cur.Current;
                        // Counts every visited key, including one that turns out to lie past the
                        // limit; that key also becomes LastReadKey.
                        s.ScannedEventCount++;
                        FromKey(pair.Key, out lastReadTimestamp, out lastReadArrivalOrder);

                        // Stop if we've left the temporal range
                        bool leftRange = limitTimestamp.HasValue &&
                            (range.Direction == TraversalDirection.Forward
                            ? lastReadTimestamp >= limitTimestamp.Value
                            : lastReadTimestamp < limitTimestamp.Value);
                        if (leftRange)
                        {
                            s.EndCondition = EndCondition.MaximumRangeReached;
                            break;
                        }

                        // Each visited event is decoded before filtering, since the filter runs
                        // against the rehydrated event.
                        var rehydrated = Rehydrate(pair.Value, shared, lastReadArrivalOrder, lastReadTimestamp);
                        if (range.Filter == null || range.Filter.Includes(rehydrated))
                        {
                            s.MatchingEventCount++;
                            yield return rehydrated;
                        }

                        // If we've filled the range, stop
                        if (range.MaximumToScan.HasValue && s.ScannedEventCount >= range.MaximumToScan.Value)
                        {
                            s.EndCondition = EndCondition.MaximumEventsScanned;
                            break;
                        }
                        // The scan cap is checked after yielding, so the event that reaches it is
                        // still returned. Short-circuiting applies only once something matched:
                        // with ShortCircuitAfter 100 and no matches the scan continues past 100
                        // keys.
                        if (s.MatchingEventCount > 0 && range.ShortCircuitAfter.HasValue && s.ScannedEventCount >= range.ShortCircuitAfter.Value)
                        {
                            s.EndCondition = EndCondition.ShortCircuited;
                            break;
                        }

                        // Backward traversal walks the same keys in descending order, newest
                        // first.
                        havePos = range.Direction == TraversalDirection.Forward
                            ? cur.MoveNext()
                            : cur.MovePrev();
                    }
                    pcc.ForceThrowIfCancellationRequested(); // needed for consistency of results

                    // Running out of keys without another stop condition counts as covering the
                    // whole range.
                    if (s.EndCondition == EndCondition.Unknown)
                        s.EndCondition = EndCondition.MaximumRangeReached;
                }
            }
            finally
            {
                _lock.ReleaseReadLock();
                // Don't go out of range if we read no events (i.e. LastReadKey is earliest key in extent)
                if (s.ScannedEventCount - initialReadCount > 0)
                    s.LastReadKey = StorageEvent.MakeKey(lastReadArrivalOrder, lastReadTimestamp);
            }
        }

        /// <summary>
        /// Values are Snappy-compressed CLEF-minus documents; the timestamp and arrival order
        /// passed to the parser come from the key.
        /// </summary>
        private static StructuredEvent Rehydrate(byte[] compressed, SharedAssets shared, long lastReadArrivalOrder, DateTime lastReadTimestamp)
        {
            var uncompressed = Snappy.Decode(compressed);
            return DocumentFormat.EventFromClefMinus(uncompressed, lastReadArrivalOrder, lastReadTimestamp, shared);
        }

        private static DateTime? GetLimitTimestamp(EventStoreRange range)
        {
            if (range.Direction == TraversalDirection.Forward)
            {
                if (range.Bounds.End.HasValue)
                    return range.Bounds.End.Value;
            }
            else
            {
                if (range.Bounds.Start.HasValue)
                    return range.Bounds.Start.Value;
            }

            return null;
        }

        // Moves the cursor to the initial candidate position
        private static bool MoveToFirstCandidate(LightningCursor cur, EventStoreRange range)
        {
            // Cursor requests
            if (range.StartAfterKey.HasValue)
            {
                // Explicit cursor keys take precedence over time bounds. StartAfterKey excludes
                // the key itself in either direction, so paging from a previous LastReadKey does
                // not repeat that event.
                if (range.StartFromKey.HasValue) throw new ArgumentException("StartAfterKey cannot be specified alongside StartFromKey");
                return range.Direction == TraversalDirection.Backward
                    ? MoveToFirstBefore(cur, ToKey(range.StartAfterKey.Value))
                    : MoveToFirstAfter(cur, ToKey(range.StartAfterKey.Value));
            }
            if (range.StartFromKey.HasValue)
            {
                // StartFromKey is inclusive and ignores direction; it relies on MoveTo landing on
                // that exact key, so when the key is absent nothing is scanned.
                return cur.MoveTo(ToKey(range.StartFromKey.Value));
            }

            // Time constraints
            if (range.Direction == TraversalDirection.Forward)
            {
                if (range.Bounds.Start.HasValue)
                {
                    if (!cur.MoveTo(ToKey(range.Bounds.Start.Value))) // lowest possible key for timestamp
                        return MoveToFirstAfter(cur, ToKey(range.Bounds.Start.Value)); // but we don't want to give that one anyway, if it exists
                    return true;
                }
                return cur.MoveToFirst();
            }
            else
            {
                // Key (End, 0) is the lowest key for that instant, so the first key strictly
                // before it is the newest event older than End.
                if (range.Bounds.End.HasValue)
                    return MoveToFirstBefore(cur, ToKey(range.Bounds.End.Value));
                return cur.MoveToLast();
            }
        }

        /// <summary>
        /// Iterator that finds matching events with a read-only cursor and deletes them in batches
        /// through separate write transactions. LMDB read transactions see a fixed snapshot, so the
        /// open cursor keeps walking the pre-deletion data. Deletion happens only as the caller
        /// enumerates: stopping early leaves later events in place.
        /// </summary>
        public override IEnumerable<StructuredEvent> LazyDelete(EventStoreRange range, CancellationToken cancel)
        {
            var batch = new List<Tuple<byte[], StructuredEvent>>(DeletionBatchSize);

            AcquireReadLock();
            try
            {
                if (_env == null)
                {
                    yield break;
                }

                using (var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly))
                using (var db = tx.OpenDatabase())
                using (var cur = tx.CreateCursor(db))
                {
                    var havePos = MoveToFirstCandidate(cur, range);
                    DateTime? limitTimestamp = GetLimitTimestamp(range);
                    var pcc = PeriodicCancellationToken.ForStorageOperation(cancel);
                    while (havePos)
                    {
                        pcc.ThrowIfCancellationRequested();
                        var pair = cur.Current;
                        FromKey(pair.Key, out var ts, out var ao);

                        // Stop if we've left the temporal range
                        if (limitTimestamp.HasValue)
                        {
                            bool leftRange = range.Direction == TraversalDirection.Forward
                                ? ts >= limitTimestamp.Value
                                : ts < limitTimestamp.Value;
                            if (leftRange)
                                break;
                        }

                        // Add the event ID to the batch to be deleted.
                        // Bear in mind we need to fully load the event even if not a rule match because this has essential stream index information in the event metadata
                        var rehydrated = Rehydrate(pair.Value, null, ao, ts);
                        if (range.Filter == null || range.Filter.Includes(rehydrated))
                            batch.Add(Tuple.Create(pair.Key, rehydrated));
                        // Only full batches are deleted inside the loop. A batch whose deletion
                        // fails is dropped without yielding its events, and scanning continues.
                        if (batch.Count == DeletionBatchSize)
                        {
                            if (DeleteNoSync(batch.Select(t => t.Item1))) // only yield events from successful deletions
                                foreach (var t in batch) yield return t.Item2;
                            batch.Clear();
                        }

                        havePos = range.Direction == TraversalDirection.Forward
                            ? cur.MoveNext()
                            : cur.MovePrev();
                    }

                    // Final batch
                    if (batch.Count != 0)
                        if (DeleteNoSync(batch.Select(t => t.Item1)))
                            foreach (var t in batch) yield return t.Item2;

                    pcc.ForceThrowIfCancellationRequested(); // Required for consistency/testability
                    _env.Flush(false); // Consistent guarantee of durability because deletions were committed with NoMetaSync
                }
            }
            finally { _lock.ReleaseReadLock(); }
        }

        /// <summary>
        /// Takes the write lock while the caller still holds the read lock; RwxLock keeps these on
        /// separate primitives, so they can be held together. The extent is marked as a compaction
        /// candidate before deleting, even if the deletion then fails. A LightningException skips
        /// Commit, so the whole batch is left in place and false is returned.
        /// </summary>
        private bool DeleteNoSync(IEnumerable<byte[]> keys)
        {
            AcquireWriteLock();
            try
            {
                _compactionCandidate = true;
                using (var tx = _env.BeginTransaction(TransactionBeginFlags.NoMetaSync))
                using (var db = tx.OpenDatabase())
                {
                    foreach (var k in keys)
                        tx.Delete(db, k);
                    tx.Commit();
                    return true;
                }
            }
            catch (LightningException ex)
            {
                // Will occur when keys have been removed by some other means
                Log.Warning(ex, "Deletion attempt failed with code {StatusCode}", ex.StatusCode);
                return false;
            }
            finally { _lock.ReleaseWriteLock(); }
        }

        #endregion
        #region Key handling

        private void RequireNotDisposed()
        {
            if (_isDisposed) throw new ObjectDisposedException(typeof(LmdbStorageExtent).FullName);
        }

        // Get the last key which is before 'key', if it exists at all. If a key not within the key set is provided, the result will be undefined. Position after move is undefined.
        private static bool MoveToFirstBefore(LightningCursor cur, byte[] key)
        {
            // Lands on the first key at or after key, or the last key if none, then steps back
            // until a key orders strictly before (timestamp, arrivalOrder). E.g. with keys t1, t2,
            // t3 and key t2 it starts at t2, steps once and returns true on t1.
            FromKey(key, out var timestamp, out var arrivalOrder);
            for (var moved = cur.MoveToFirstAfter(key) || cur.MoveToLast(); moved; moved = cur.MovePrev())
            {
                FromKey(cur.Current.Key, out var curDate, out var curOrder);
                if (curDate < timestamp || (curDate == timestamp && curOrder < arrivalOrder))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The cursor's MoveToFirstAfter stops at a key equal to or greater than key. An exact
        /// match is skipped with MoveNext, so the result is strictly greater, and false means
        /// nothing lies after it.
        /// </summary>
        private static bool MoveToFirstAfter(LightningCursor cur, byte[] key)
        {
            if (!cur.MoveToFirstAfter(key)) return false; // not the same thing
            return !key.SequenceEqual(cur.Current.Key) || cur.MoveNext();
        }

        /// <summary>
        /// Guid keys pack a timestamp and arrival order; they are unpacked and re-encoded in LMDB
        /// key form.
        /// </summary>
        private static byte[] ToKey(Guid guid)
        {
            StorageEvent.UnpackKey(guid, out var timestamp, out var arrivalOrder);
            return ToKey(timestamp, arrivalOrder);
        }

        /// <summary>
        /// Builds a 16-byte key: Ticks, then arrivalOrder. On a little-endian host each half is
        /// reversed to big-endian, so LMDB's byte-wise order matches numeric order for non-negative
        /// values. E.g. Ticks 0x0102 with order 5 gives 00 00 00 00 00 00 01 02 followed by 00 00
        /// 00 00 00 00 00 05. The default order 0 gives the lowest key for a timestamp.
        /// </summary>
        private static byte[] ToKey(DateTime utcTimestamp, long arrivalOrder = 0)
        {
            var timestamp = BitConverter.GetBytes(utcTimestamp.Ticks);
            Array.Reverse(timestamp);
            var order = BitConverter.GetBytes(arrivalOrder);
            Array.Reverse(order);

            return timestamp.Concat(order).ToArray();
        }

        /// <summary>
        /// Inverse of ToKey. It reads only the first 16 bytes and reuses one 8-byte buffer for both
        /// halves, so the timestamp must be decoded before the buffer is overwritten.
        /// </summary>
        private static void FromKey(byte[] bytes, out DateTime utcTimestamp, out long arrivalOrder)
        {
            var timestamp = new byte[8];
            Array.Copy(bytes, 0, timestamp, 0, 8);
            Array.Reverse(timestamp, 0, 8);
            utcTimestamp = new DateTime(BitConverter.ToInt64(timestamp, 0));

            var order = timestamp; // we don't need the timestamp any more, let's save an allocation
            Array.Copy(bytes, 8, order, 0, 8);
            Array.Reverse(order);
            arrivalOrder = BitConverter.ToInt64(order, 0);
        }

        #endregion
        #region Compaction

        /// <summary>
        /// Rewrites the database into a fresh environment to reclaim space freed by deletions. The
        /// write lock is held throughout, blocking Add and deletions while reads continue on the
        /// old file; the exclusive lock is needed only for the swap. Returns true when nothing
        /// needed doing or the swap succeeded, and false when a lock could not be obtained.
        /// </summary>
        public bool TryCompact()
        {
            Log.Debug("Checking compaction status of LMDB extent {ExtentRange}", Range);
            if (!_lock.TryAcquireWriteLock())
            {
                Log.Warning("Could not acquire write lock to perform compaction of LMDB extent {ExtentRange}", Range);
                return false;
            }

            string rootTempDirectory = null;
            try
            {
                if (!_compactionCandidate)
                {
                    Log.Debug("No data has been deleted since last compaction, skipping");
                    return true;
                }

                if (!HasStorage)
                {
                    Log.Debug("Extent has no storage, skipping compaction");
                    return true;
                }

                Log.Information("Beginning compaction of LMDB extent {ExtentRange}", Range);
                // The temp folder has a random name inside the extent directory, so it shares the
                // data file's volume, which File.Replace needs.
                rootTempDirectory = Path.Combine(Path.GetDirectoryName(_dataFile), Guid.NewGuid().ToString("n"));
                Directory.CreateDirectory(rootTempDirectory);
                var tempDataFile = Path.Combine(rootTempDirectory, StorageEngine.ExtentDataFileName);

                Log.Information("Compacting data file into {TempDataFilePath}", rootTempDirectory);
                bool isEmpty;

                var compactionWatch = Stopwatch.StartNew();
                using (var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly))
                using (var db = tx.OpenDatabase())
                using (var cur = tx.CreateCursor(db))
                using (var targetEnv = new LightningEnvironment(rootTempDirectory)
                { MapSize = _maximumExtentBytes })
                {
                    targetEnv.Open(EnvironmentOpenFlags.NoThreadLocalStorage, UnixAccessMode.Default);
                    using (var targetTx = targetEnv.BeginTransaction())
                    using (var targetDb = targetTx.OpenDatabase())
                    {
                        // Copying key by key writes only live entries and leaves behind pages
                        // freed by deletions; an empty source is noted so the extent is removed
                        // instead of replaced.
                        var havePos = cur.MoveToFirst();
                        isEmpty = !havePos;

                        while (havePos)
                        {
                            var pair = cur.Current;
                            targetTx.Put(targetDb, pair.Key, pair.Value);
                            havePos = cur.MoveNext();
                        }

                        targetTx.Commit();
                    }
                }
                compactionWatch.Stop();

                Log.Information("Compaction took {Elapsed} ms", compactionWatch.ElapsedMilliseconds);

                // The exclusive lock waits for every open reader, including pending Get and
                // LazyDelete enumerations, to release its read lock, and gives up after the
                // RwxLock timeout.
                if (_lock.TryAcquireExclusiveLock())
                {
                    Log.Information("Acquired exclusive lock to finalize compaction");
                    _env.Dispose();
                    // While _env is null, Get and LazyDelete treat the extent as empty and Add
                    // would recreate it; once an empty extent is deleted it stays null.
                    _env = null;
                    try
                    {
                        if (isEmpty)
                        {
                            var targetDir = Path.GetDirectoryName(_dataFile);
                            Log.Information("Deleting empty LMDB extent folder {ExtentFolderPath}", targetDir);
                            // Deleting the extent directory also removes the temp folder inside
                            // it, which is why the finally block checks that the folder still
                            // exists.
                            Directory.Delete(targetDir, true);
                        }
                        else
                        {
                            // lock.mdb belongs to the old environment and is removed first.
                            // File.Replace keeps the old data file as backup.mdb in the temp
                            // folder, which the finally block then deletes.
                            File.Delete(Path.Combine(Path.GetDirectoryName(_dataFile), "lock.mdb"));
                            File.Replace(tempDataFile, _dataFile, Path.Combine(rootTempDirectory, "backup.mdb"));
                            OpenEnvironment();
                        }

                        _compactionCandidate = false;
                        return true;
                    }
                    finally { _lock.ReleaseExclusiveLock(); }
                }

                // Falling through returns false with the original file still in use; the copy is
                // discarded in finally.
                Log.Warning("Could not acquire exclusive lock to replace data file");
            }
            finally
            {
                _lock.ReleaseWriteLock();
                if (rootTempDirectory != null && Directory.Exists(rootTempDirectory))
                {
                    Log.Information("Removing temporary data copy");
                    Directory.Delete(rootTempDirectory, true);
                }
            }
            return false;
        }

        #endregion
        #region Locking

        /// <summary>
        /// Fails after the lock timeout with an error saying the extent is read-only, since
        /// compaction holds the write lock for its whole run.
        /// </summary>
        private void AcquireWriteLock()
        {
            if (!_lock.TryAcquireWriteLock())
            {
                throw new FlareException("The LMDB extent " + Range + " is temporarily read-only.");
            }
        }

        /// <summary>
        /// In this code the read lock is blocked only by the exclusive lock taken for the
        /// compaction swap, so a timeout here is reported as the extent being offline.
        /// </summary>
        private void AcquireReadLock()
        {
            if (!_lock.TryAcquireReadLock())
            {
                throw new FlareException("The LMDB extent " + Range + " is temporarily offline.");
            }
        }

        #endregion
    }

    /// <summary>
    /// Three-level lock. The write lock is a Monitor allowing one writer at a time, and the read
    /// lock is a shared ReaderWriterLockSlim read lock that coexists with that writer. The
    /// exclusive lock is the ReaderWriterLockSlim write lock, which shuts out readers. Every
    /// acquire gives up after the same timeout and returns false.
    /// </summary>
    internal class RwxLock
    {
        private readonly TimeSpan _acquireTimeout;
        private readonly object _writeLock = new object();
        private readonly ReaderWriterLockSlim _readExclusiveLock = new ReaderWriterLockSlim();

        public RwxLock(TimeSpan acquireTimeout)
        {
            _acquireTimeout = acquireTimeout;
        }

        public bool TryAcquireWriteLock()
        {
            return Monitor.TryEnter(_writeLock, _acquireTimeout);
        }
        public void ReleaseWriteLock()
        {
            Monitor.Exit(_writeLock);
        }

        /// <summary>
        /// Requires the calling thread to hold the write lock, so an exclusive holder shuts out
        /// writers and readers together.
        /// </summary>
        public bool TryAcquireExclusiveLock()
        {
            if (!Monitor.IsEntered(_writeLock))
                throw new InvalidOperationException("An exclusive lock cannot be taken unless a write lock is already held.");
            return _readExclusiveLock.TryEnterWriteLock(_acquireTimeout);
        }
        public void ReleaseExclusiveLock()
        {
            _readExclusiveLock.ExitWriteLock();
        }

        public bool TryAcquireReadLock()
        {
            return _readExclusiveLock.TryEnterReadLock(_acquireTimeout);
        }
        public void ReleaseReadLock()
        {
            _readExclusiveLock.ExitReadLock();
        }
    }
}
