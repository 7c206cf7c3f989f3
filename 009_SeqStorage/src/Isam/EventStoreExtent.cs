/*
 * Stores and reads event records in an ESENT "Events" table through one SeqDBSession. Add writes a
 * batch in a single transaction, storing each document in whichever of three column layouts the
 * table has: Snappy-compressed bytes, raw bytes or a Unicode string. Get and LazyDelete are lazy
 * iterators that place the cursor on the ArrowOfTime index with TryMoveToFirst, then read each row
 * with TryGetMatchingEvent and step with TryMoveNext. The active range, direction and event-type
 * predicate live in fields shared by these helpers, so only one operation may run at a time;
 * AssertNotInUse enforces this and each iterator clears the fields in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Isam.Esent.Interop;
using Serilog;
using Seq.Diagnostics.Logging;
using Seq.MemoryEncoding;
using Seq.Storage.Events;
using Seq.Storage.Structured;
using Snappy;

namespace Seq.Storage.Isam
{
    /// <summary>
    /// Owns the Events table cursor but not the session it was opened on.
    /// </summary>
    public sealed class EventStoreExtent : IDisposable
    {
        public const string EventsTableName = "Events";
        public const string ArrivalOrderColumnName = "ArrivalOrder";
        public const string HashColumnName = "Hash";
        public const string TimestampUtcTicksColumnName = "TimestampUtcTicks";

        public const string DocumentSnappyBytesColumnName = "DocumentSnappyBytes";
        public const string DocumentBytesColumnName = "DocumentBytes";
        public const string DocumentColumnName = "Document";

        public const string ArrowOfTimeIndexName = "ArrowOfTime";

        readonly SeqDBSession _session;
        readonly Table _events;
        readonly JET_COLUMNID _arrivalOrderColumn, _timestampUtcTicksCol, _hashCol;
        readonly JET_COLUMNID _documentCol, _documentBytesCol, _documentCompressedBytesCol;
        /// <summary>
        /// Set once in the constructor and fixed for the extent's lifetime; _compressed takes
        /// priority and _binary is only looked up when it is false.
        /// </summary>
        readonly bool _compressed, _binary;

        readonly ILogger _log;

        // Current operation state
        StorageRange? _currentRange;
        /// <summary>
        /// Null whenever no scan is active; TryMoveNext dereferences it, so it must only be called
        /// after TryMoveToFirst succeeds.
        /// </summary>
        JET_Move? _currentDirection;
        /// <summary>
        /// Null means every event type is relevant.
        /// </summary>
        Func<uint, bool> _isCurrentRelevantHash;

        public EventStoreExtent(SeqDBSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            _session = session;
            _log = Log.ForContext<EventStoreExtent>().ForContext("SessionId", _session.SessionId);

            IDictionary<string, JET_COLUMNID> eventCols;
            _session.OpenTable(EventsTableName, out _events, out eventCols);
            _arrivalOrderColumn = eventCols[ArrivalOrderColumnName];
            _timestampUtcTicksCol = eventCols[TimestampUtcTicksColumnName];
            _hashCol = eventCols[HashColumnName];
            // Layout is detected from the columns present: DocumentSnappyBytes if it exists, else
            // DocumentBytes, else Document, whose lookup throws KeyNotFoundException if none of
            // the three exists.
            _compressed = eventCols.TryGetValue(DocumentSnappyBytesColumnName, out _documentCompressedBytesCol);
            if (!_compressed)
            {
                _binary = eventCols.TryGetValue(DocumentBytesColumnName, out _documentBytesCol);
                if (!_binary)
                    _documentCol = eventCols[DocumentColumnName];
            }
        }

        public void Add(StorageEvent[] evts, bool lazyFlush = false)
        {
            if (evts == null) throw new ArgumentNullException(nameof(evts));
            // Add moves the same table cursor a scan uses, so it is refused while a Get or
            // LazyDelete enumeration is still open.
            AssertNotInUse();

            using (var trn = _session.BeginTransaction())
            {
                foreach (var e in evts)
                {
                    // Throwing here leaves the transaction uncommitted, so it is rolled back on
                    // dispose and no event of the batch is saved, including earlier ones.
                    if (e.Document == null) throw new ArgumentOutOfRangeException(nameof(evts));

                    using (var update = _session.PrepareInsert(_events))
                    {
                        Api.SetColumn(_session.SessionId, _events, _timestampUtcTicksCol, e.UtcTimestamp.Ticks);
                        Api.SetColumn(_session.SessionId, _events, _arrivalOrderColumn, e.ArrivalOrder);
                        Api.SetColumn(_session.SessionId, _events, _hashCol, e.Hash);

                        if (_compressed)
                        {
                            var compressed = SnappyCodec.Compress(e.Document);
                            Api.SetColumn(_session.SessionId, _events, _documentCompressedBytesCol, compressed);
                        }
                        else if (_binary)
                        {
                            Api.SetColumn(_session.SessionId, _events, _documentBytesCol, e.Document);
                        }
                        else
                        {
                            var asString = Serializer.Decode(e.Document);
                            Api.SetColumn(_session.SessionId, _events, _documentCol, asString, System.Text.Encoding.Unicode);
                        }
                        // Without Save the Update is cancelled on dispose and the row is not
                        // inserted.
                        update.Save();
                    }
                }

                // LazyFlush lets the commit return before the log is flushed to disk, trading
                // durability for throughput.
                trn.Commit(lazyFlush ? CommitTransactionGrbit.LazyFlush : CommitTransactionGrbit.None);
            }
        }

        /// <summary>
        /// All three fields must be null; a scan enumerator that was abandoned without being
        /// disposed leaves them set and blocks every later operation.
        /// </summary>
        void AssertNotInUse()
        {
            if (_currentDirection != null || _currentRange != null || _isCurrentRelevantHash != null)
                throw new SeqException("The session is already in use or was not cleaned up by a previous operation");
        }

        void ResetAfterUse()
        {
            _currentDirection = null;
            _currentRange = null;
            _isCurrentRelevantHash = null;
        }

        /// <summary>
        /// Steps run in a fixed order: position at the start of the time window, optionally re-seek
        /// to a key, check the row is still in the window, then set the index limit. Any false
        /// return means the scan yields nothing.
        /// </summary>
        bool TryMoveToFirst(StorageRange storageRange)
        {
            AssertNotInUse();

            // Set before any step that can return false, so the caller's finally must call
            // ResetAfterUse even on failure.
            _currentRange = storageRange;

            // Set the index range for the direction of scan.
            if (!SetRangeIndex(storageRange))
                return false;

            if (storageRange.StartAfterKey != null)
            {
                if (storageRange.StartFromKey != null)
                    throw new ArgumentException("StartAfterKey cannot be specified alongside StartFromKey");

                DateTime seekTsUtc;
                long seekArrivalOrder;

                // The key packs the timestamp and arrival order, matching the two-part key built
                // below for the index seek.
                StorageEvent.UnpackKey(storageRange.StartAfterKey.Value, out seekTsUtc, out seekArrivalOrder);

                Api.MakeKey(_session.SessionId, _events, seekTsUtc.Ticks, MakeKeyGrbit.NewKey);
                Api.MakeKey(_session.SessionId, _events, seekArrivalOrder, MakeKeyGrbit.None);

                // SeekGT forward and SeekLT backward skip the keyed event itself, so a scan can
                // resume just past the last key it read.
                if (!Api.TrySeek(_session.SessionId, _events, SeekGTInDirection(storageRange.Direction)))
                    return false;
            }
            else if (storageRange.StartFromKey != null)
            {
                DateTime seekTsUtc;
                long seekArrivalOrder;

                StorageEvent.UnpackKey(storageRange.StartFromKey.Value, out seekTsUtc, out seekArrivalOrder);

                Api.MakeKey(_session.SessionId, _events, seekTsUtc.Ticks, MakeKeyGrbit.NewKey);
                Api.MakeKey(_session.SessionId, _events, seekArrivalOrder, MakeKeyGrbit.None);

                // SeekEQ needs that exact event to exist; otherwise the scan finds nothing.
                if (!Api.TrySeek(_session.SessionId, _events, SeekGrbit.SeekEQ))
                    return false;
            }

            // A key seek can land outside the window, e.g. a StartAfterKey older than
            // RangeStartUtc in a forward scan.
            if (!CurrentIsInRange(storageRange))
                return false;

            // The index range is set from the current position, so it must come after the cursor
            // is in place.
            if (!SetRangeIndexLimit(storageRange))
                return false;

            if (storageRange.IsRelevantEventType != null)
                _isCurrentRelevantHash = storageRange.IsRelevantEventType;
            _currentDirection = JetDirectionFromStreamDirection(storageRange.Direction);

            return true;
        }

        /// <summary>
        /// The window is half-open: with start 10:00 and end 11:00, an event at 10:00 is kept and
        /// one at exactly 11:00 is rejected.
        /// </summary>
        bool CurrentIsInRange(StorageRange storageRange)
        {
            // Could be out of range based on bounding the index forward and backward.
            var timestampTicks = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _timestampUtcTicksCol).Value;
            var ts = new DateTime(timestampTicks, DateTimeKind.Utc);

            if (storageRange.RangeStartUtc != null)
            {
                if (ts < storageRange.RangeStartUtc.Value)
                    return false;
            }

            if (storageRange.RangeEndUtc != null)
            {
                if (ts >= storageRange.RangeEndUtc.Value)
                    return false;
            }

            return true;
        }

        SeekGrbit SeekGTInDirection(TraversalDirection direction)
        {
            return direction == TraversalDirection.Forward ? SeekGrbit.SeekGT : SeekGrbit.SeekLT;
        }

        /// <summary>
        /// Arrival order and ticks are written to the refs before any filtering, so the caller
        /// learns the last row scanned even when it does not match. The hash check runs before the
        /// document is read so irrelevant rows are never decoded.
        /// </summary>
        bool TryGetMatchingEvent(out StorageEvent matchingEvent, ref long readArrivalOrder, ref long readTicks)
        {
            try
            {
                var currentArrivalOrder = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _arrivalOrderColumn).Value;
                var currentTicks = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _timestampUtcTicksCol).Value;

                readArrivalOrder = currentArrivalOrder;
                readTicks = currentTicks;

                var hash = Api.RetrieveColumnAsUInt32(_session.SessionId, _events, _hashCol).Value;

                if (_isCurrentRelevantHash == null || _isCurrentRelevantHash(hash))
                {
                    // Reads the document back from the same column layout Add wrote, turning it
                    // back into bytes in every case.
                    var document = _compressed
                        ? SnappyCodec.Uncompress(Api.RetrieveColumn(_session.SessionId, _events, _documentCompressedBytesCol))
                        : _binary
                            ? Api.RetrieveColumn(_session.SessionId, _events, _documentBytesCol)
                            : Serializer.Encode(Api.RetrieveColumnAsString(_session.SessionId, _events, _documentCol, System.Text.Encoding.Unicode));

                    var candidateEvent = new StorageEvent(readArrivalOrder, readTicks, hash, document);
                    var deserialized = new StructuredEvent(candidateEvent.MakeKey(), candidateEvent.Hash, Serializer.Deserialize(candidateEvent.Document, null));

                    // Needs _currentRange set by TryMoveToFirst; the filter sees the deserialized
                    // event, not the raw bytes.
                    if (_currentRange.Value.Filter == null || _currentRange.Value.Filter.Includes(deserialized))
                    {
                        matchingEvent = candidateEvent;
                        return true;
                    }
                }
            }
            catch (EsentRecordDeletedException ex)
            {
                // A row deleted under the cursor is logged and treated as non-matching rather than
                // ending the scan.
                Log.Warning(ex, "Record was deleted concurrently in another session");
            }

            matchingEvent = null;
            return false;
        }

        bool TryMoveNext()
        {
            // Stops at the index range limit as well as at the end of the index.
            return Api.TryMove(_session.SessionId, _events, _currentDirection.Value, MoveGrbit.None);
        }

        /// <summary>
        /// Runs nothing until enumerated; the cursor state is claimed on the first MoveNext and
        /// released when the enumerator finishes or is disposed.
        /// </summary>
        public IEnumerable<StorageEvent> Get(StorageRange range = default(StorageRange), RetrievalStatistics statistics = null, CancellationToken cancel = default(CancellationToken))
        {
            var oplog = _log.ForOperation();
            oplog.Debug("Get executing with {@StorageRange}", range);

            // Optimization: if the filter is against an exact match, we know the ID is an insert-only GUID, so
            // we don't need to scan beyond that ID.
            Guid targetId;
            // Only applies when no start key is given and MaximumToScan has a positive value; a
            // null MaximumToScan makes the comparison false. StorageRange is a value type, so
            // these changes touch only this local copy.
            if (range.Filter != null && range.Filter.IsExactIdMatch(out targetId) && range.StartFromKey == null && range.StartAfterKey == null && range.MaximumToScan > 0L)
            {
                range.MaximumToScan = 1L;
                range.StartFromKey = targetId;
            }

            var stats = statistics ?? new RetrievalStatistics();
            long lastReadArrivalOrder = 0, lastReadTicks = 0;
            // The scanned count restarts at zero even for a caller-supplied statistics object,
            // while MatchingEventCount keeps accumulating.
            var initialCount = stats.ScannedEventCount = 0L;
            try
            {
                if (!TryMoveToFirst(range))
                {
                    oplog.Debug("Finished, no matching records found");
                    stats.EndCondition = EndCondition.EndRange;
                    yield break;
                }

                do
                {
                    cancel.ThrowIfCancellationRequested();
                    ++stats.ScannedEventCount;

                    StorageEvent e;
                    if (TryGetMatchingEvent(out e, ref lastReadArrivalOrder, ref lastReadTicks))
                    {
                        ++stats.MatchingEventCount;
                        yield return e;
                    }

                    // Counts rows scanned, not rows matched: with MaximumToScan 100 the scan stops
                    // after 100 rows even if none matched.
                    if (range.MaximumToScan != null && stats.ScannedEventCount >= range.MaximumToScan.GetValueOrDefault())
                    {
                        stats.EndCondition = EndCondition.MaximumScanned;
                        break;
                    }

                    // ReSharper disable PossibleInvalidOperationException
                    if (stats.MatchingEventCount != 0 && range.ShortCircuitAfter != null)
                    {
                        if (stats.ScannedEventCount >= range.ShortCircuitAfter)
                        {
                            stats.EndCondition = EndCondition.ShortCircuit;
                            break;
                        }
                    }
                    // ReSharper restore PossibleInvalidOperationException
                }
                while (TryMoveNext());

                // Reached when TryMoveNext ran out of rows without either limit being hit.
                if (stats.EndCondition == EndCondition.Unknown)
                    stats.EndCondition = EndCondition.EndRange;

                oplog.Debug("Finished, {ScannedCount} scanned, {MatchingCount} retrieved, ended with {EndCondition}",
                    stats.ScannedEventCount, stats.MatchingEventCount, stats.EndCondition);
            }
            finally
            {
                // Runs in finally so it is also set on cancellation or early disposal; a caller
                // can pass it back as StartAfterKey to resume the scan.
                if (stats.ScannedEventCount - initialCount != 0L)
                    stats.LastReadKey = StorageEvent.MakeKey(lastReadArrivalOrder, lastReadTicks);
                ResetAfterUse();
            }
        }

        /// <summary>
        /// Deletes the row under the cursor in its own transaction; a concurrent delete or write
        /// conflict is logged and swallowed, so LazyDelete still yields the event.
        /// </summary>
        void DeleteCurrent()
        {
            try
            {
                using (var trn = _session.BeginTransaction())
                {
                    Api.JetDelete(_session.SessionId, _events);
                    trn.Commit(CommitTransactionGrbit.LazyFlush);
                }
            }
            catch (EsentRecordDeletedException ex)
            {
                Log.Warning(ex, "Record to delete was deleted concurrently in another session");
            }
            catch (EsentWriteConflictException ex)
            {
                Log.Warning(ex, "Write conflict deleting an event suggests concurrent deletes are in progress");
            }
        }

        /// <summary>
        /// Each matching row is deleted just before it is yielded, so only as many rows are deleted
        /// as the caller enumerates. MaximumToScan and ShortCircuitAfter are not applied, and
        /// EndCondition and LastReadKey are left untouched.
        /// </summary>
        public IEnumerable<StorageEvent> LazyDelete(StorageRange storageRange, RetrievalStatistics statistics = null, CancellationToken cancel = default(CancellationToken))
        {
            _log.Verbose("Delete executing with {@StorageRange}", storageRange);

            var stats = statistics ?? new RetrievalStatistics();
            // Counts are not reset; the starting values are kept only to log how many this call
            // scanned and deleted.
            var initialScanned = stats.ScannedEventCount;
            var initialMatching = stats.MatchingEventCount;
            try
            {
                if (!TryMoveToFirst(storageRange))
                {
                    _log.Verbose("Finished, no matching records found");
                    yield break;
                }

                do
                {
                    cancel.ThrowIfCancellationRequested();
                    ++stats.ScannedEventCount;

                    StorageEvent e;
                    // The values could be returned but are irrelevant for this operation, so just populate arbitrary stack memory.
                    long dummy1 = 0, dummy2 = 0;
                    if (TryGetMatchingEvent(out e, ref dummy1, ref dummy2))
                    {
                        ++stats.MatchingEventCount;
                        DeleteCurrent();
                        yield return e;
                    }
                }
                while (TryMoveNext());

                _log.Verbose("Finished, {ScannedCount} scanned, {MatchingCount} deleted", stats.ScannedEventCount - initialScanned, stats.MatchingEventCount - initialMatching);
            }
            finally
            {
                ResetAfterUse();
            }
        }

        bool SetRangeIndex(StorageRange storageRange)
        {
            // Clearing any index range left by an earlier scan is needed before seeking, since it
            // would otherwise confine the new seek.
            Api.JetSetCurrentIndex(_session.SessionId, _events, ArrowOfTimeIndexName);
            Api.ResetIndexRange(_session.SessionId, _events);

            return storageRange.Direction == TraversalDirection.Forward ? SetForwardRange(storageRange) : SetBackwardRange(storageRange);
        }

        bool SetRangeIndexLimit(StorageRange storageRange)
        {
            return storageRange.Direction == TraversalDirection.Forward ? SetForwardRangeLimit(storageRange) : SetBackwardRangeLimit(storageRange);
        }

        bool SetForwardRange(StorageRange storageRange)
        {
            if (storageRange.RangeStartUtc != null)
            {
                // Key holds only the timestamp, so SeekGE lands on the first event at or after
                // RangeStartUtc, whatever its arrival order.
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeStartUtc.Value.Ticks, MakeKeyGrbit.NewKey);
                if (!Api.TrySeek(_session.SessionId, _events, SeekGrbit.SeekGE))
                    return false;
            }
            else
            {
                if (!Api.TryMoveFirst(_session.SessionId, _events))
                    return false;
            }

            return true;
        }

        bool SetForwardRangeLimit(StorageRange storageRange)
        {
            if (storageRange.RangeEndUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeEndUtc.Value.Ticks, MakeKeyGrbit.NewKey);
                // Exclusive upper limit: events at exactly RangeEndUtc end the forward scan,
                // matching CurrentIsInRange.
                if (!Api.TrySetIndexRange(_session.SessionId, _events, SetIndexRangeGrbit.RangeUpperLimit))
                    return false;
            }

            return true;
        }

        bool SetBackwardRange(StorageRange storageRange)
        {
            if (storageRange.RangeEndUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeEndUtc.Value.Ticks, MakeKeyGrbit.NewKey);
                // SeekLT lands on the last event strictly before RangeEndUtc, keeping the end
                // exclusive for backward scans too.
                if (!Api.TrySeek(_session.SessionId, _events, SeekGrbit.SeekLT))
                    return false;
            }
            else
            {
                if (!Api.TryMoveLast(_session.SessionId, _events))
                    return false;
            }

            return true;
        }

        bool SetBackwardRangeLimit(StorageRange storageRange)
        {
            if (storageRange.RangeStartUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeStartUtc.Value.Ticks, MakeKeyGrbit.NewKey);
                // RangeInclusive keeps events at exactly RangeStartUtc, since the start of the
                // window is inclusive.
                if (!Api.TrySetIndexRange(_session.SessionId, _events, SetIndexRangeGrbit.RangeInclusive))
                    return false;
            }

            return true;
        }

        static JET_Move JetDirectionFromStreamDirection(TraversalDirection direction)
        {
            return direction != TraversalDirection.Backward ? JET_Move.Next : JET_Move.Previous;
        }

        public void Dispose()
        {
            // Only the table is disposed; the session belongs to the caller.
            _events?.Dispose();
        }
    }
}
