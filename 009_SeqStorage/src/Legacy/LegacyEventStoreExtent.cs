/*
 * Reads events from the legacy single-table ESENT store as a lazy stream, in either time
 * direction. Get drives a cursor: TryMoveToFirst positions it on the ArrowOfTime index and bounds
 * the far end with an index range. Each step reads a record's small columns and loads and filters
 * the JSON document only for relevant hashes. It moves on until a scan limit, a short circuit or
 * the end of the range. Per-call state lives in three fields that Get's finally clears, so one
 * instance serves one enumeration at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Seq.Diagnostics.Logging;
using Seq.MemoryEncoding;
using Seq.Storage.Events;
using Seq.Storage.Filters;
using Seq.Storage.Isam;
using Seq.Storage.Structured;
using Serilog;
using Table = Microsoft.Isam.Esent.Interop.Table;

namespace Seq.Storage.Legacy
{
    public sealed class LegacyEventStoreExtent : IDisposable
    {
        readonly SeqDBSession _session;
        readonly Table _events;
        readonly JET_COLUMNID _arrivalOrderColumn;
        readonly JET_COLUMNID _timestampUtcTicksCol;
        readonly JET_COLUMNID _hashCol;
        readonly JET_COLUMNID _documentCol;
        readonly ILogger _log;

        /// <summary>
        /// These are the legacy schema's table, column and index names; the constructor looks up
        /// the four columns by these names.
        /// </summary>
        public const string EventsTableName = "Events";
        public const string ArrivalOrderColumnName = "ArrivalOrder";
        public const string HashColumnName = "Hash";
        public const string TimestampUtcTicksColumnName = "TimestampUtcTicks";
        public const string DocumentColumnName = "Document";
        public const string ArrowOfTimeIndexName = "ArrowOfTime";

        /// <summary>
        /// All three are null when idle, set by TryMoveToFirst and cleared by ResetAfterUse;
        /// AssertNotInUse rejects a second operation while any is set.
        /// </summary>
        StorageRange? _currentRange;
        JET_Move? _currentDirection;
        Func<uint, bool> _isCurrentRelevantHash;

        public LegacyEventStoreExtent(SeqDBSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            _session = session;
            _log = Log.ForContext<Isam.EventStoreExtent>().ForContext("SessionId", _session.SessionId);

            IDictionary<string, JET_COLUMNID> columnids;
            _session.OpenTable(EventsTableName, out _events, out columnids);
            _arrivalOrderColumn = columnids[ArrivalOrderColumnName];
            _timestampUtcTicksCol = columnids[TimestampUtcTicksColumnName];
            _hashCol = columnids[HashColumnName];
            _documentCol = columnids[DocumentColumnName];
        }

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

        bool TryMoveToFirst(StorageRange storageRange)
        {
            AssertNotInUse();

            // This is set before any positioning so TryGetMatchingEvent can read the filter. On an
            // early false return it stays set for Get's finally to clear.
            _currentRange = storageRange;

            // Positioning starts at the near end of the time range; a start key then re-seeks to
            // an exact composite key of ticks followed by arrival order.
            if (!SetRangeIndex(storageRange))
                return false;

            if (storageRange.StartAfterKey != null)
            {
                if (storageRange.StartFromKey != null)
                    throw new ArgumentException("StartAfterKey cannot be specified alongside StartFromKey");

                DateTime ts;
                long arrivalOrder;
                StorageEvent.UnpackKey(storageRange.StartAfterKey.Value, out ts, out arrivalOrder);

                Api.MakeKey(_session.SessionId, _events, ts.Ticks, MakeKeyGrbit.NewKey);
                Api.MakeKey(_session.SessionId, _events, arrivalOrder, MakeKeyGrbit.None);
                // StartAfterKey means strictly beyond the key in the travel direction, so forward
                // seeks GT and backward seeks LT, skipping the key record itself.
                if (Api.TrySeek(_session.SessionId, _events, SeekGTInDirection(storageRange.Direction)) == false)
                    return false;
            }
            else if (storageRange.StartFromKey != null)
            {
                DateTime ts;
                long arrivalOrder;
                StorageEvent.UnpackKey(storageRange.StartFromKey.Value, out ts, out arrivalOrder);

                Api.MakeKey(_session.SessionId, _events, ts.Ticks, MakeKeyGrbit.NewKey);
                Api.MakeKey(_session.SessionId, _events, arrivalOrder, MakeKeyGrbit.None);
                // SeekEQ fails, and nothing is returned, unless a record has exactly those ticks
                // and that arrival order.
                if (Api.TrySeek(_session.SessionId, _events, SeekGrbit.SeekEQ) == false)
                    return false;
            }

            // A key seek can land outside RangeStartUtc..RangeEndUtc, so the first record is
            // checked here; the index range set next bounds later records.
            if (!CurrentIsInRange(storageRange))
                return false;

            // The limit comes after the final seek because an ESENT index range applies from the
            // current record onward.
            if (SetRangeIndexLimit(storageRange) == false)
                return false;

            if (storageRange.IsRelevantEventType != null)
                _isCurrentRelevantHash = storageRange.IsRelevantEventType;

            // Setting the direction last marks the cursor as ready; TryMoveNext dereferences it.
            _currentDirection = JetDirectionFromStreamDirection(storageRange.Direction);

            return true;
        }

        /// <summary>
        /// The range is half-open: a record at exactly RangeStartUtc counts, while one at exactly
        /// RangeEndUtc does not.
        /// </summary>
        bool CurrentIsInRange(StorageRange storageRange)
        {
            var ticks = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _timestampUtcTicksCol).Value;
            var currentTimestamp = new DateTime(ticks, DateTimeKind.Utc);
            if (storageRange.RangeStartUtc != null)
            {
                if (currentTimestamp < storageRange.RangeStartUtc.Value)
                    return false;
            }
            if (storageRange.RangeEndUtc != null)
            {
                if (currentTimestamp >= storageRange.RangeEndUtc.Value)
                    return false;
            }
            return true;
        }

        SeekGrbit SeekGTInDirection(TraversalDirection direction)
        {
            return direction == TraversalDirection.Forward ?
                SeekGrbit.SeekGT :
                SeekGrbit.SeekLT;
        }

        bool TryGetMatchingEvent(out StorageEvent matchingEvent, out long readArrivalOrder, out long readTicks)
        {
            // Arrival order and ticks are read before filtering so Get can record the last key
            // scanned even when the record does not match.
            readArrivalOrder = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _arrivalOrderColumn).Value;
            readTicks = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _timestampUtcTicksCol).Value;
            var hash = Api.RetrieveColumnAsUInt32(_session.SessionId, _events, _hashCol).Value;

            // The hash test runs before the UTF-16 document is read, so records of irrelevant
            // event types never load their JSON; the filter then sees the full event.
            if (_isCurrentRelevantHash == null || _isCurrentRelevantHash(hash))
            {
                var json = Api.RetrieveColumnAsString(_session.SessionId, _events, _documentCol, Encoding.Unicode);
                var evt = new StorageEvent(readArrivalOrder, readTicks, hash, Serializer.Encode(json));

                if (_currentRange.Value.Filter == null || _currentRange.Value.Filter.Includes(new StructuredEvent(evt, null)))
                {
                    matchingEvent = evt;
                    return true;
                }
            }

            matchingEvent = null;
            return false;
        }

        bool TryMoveNext()
        {
            return Api.TryMove(_session.SessionId, _events, _currentDirection.Value, MoveGrbit.None);
        }

        public IEnumerable<StorageEvent> Get(StorageRange range = default(StorageRange), RetrievalStatistics statistics = null)
        {
            var oplog = _log.ForOperation();

            oplog.Debug("Get executing with {@StorageRange}", range);

            // When the filter pins one id and no start key is given, the id becomes StartFromKey
            // and only one record is scanned. A null MaximumToScan makes the > 0 test false, so an
            // unlimited range skips this path. range is a struct copy, so the caller's value stays
            // unchanged.
            Guid id;
            if (range.Filter != null && range.Filter.IsExactIdMatch(out id) &&
                range.StartFromKey == null &&
                range.StartAfterKey == null &&
                range.MaximumToScan > 0)
            {
                range.MaximumToScan = 1;
                range.StartFromKey = id;
            }

            // A caller-supplied statistics object lets the caller read counts and the end
            // condition after enumerating.
            var stats = statistics ?? new RetrievalStatistics();

            long lastReadArrivalOrder = 0;
            long lastReadTicks = 0;

            // Nothing here runs until enumeration starts. The finally runs when enumeration ends
            // or the enumerator is disposed, and until then another Get on this instance fails in
            // AssertNotInUse.
            try
            {
                if (!TryMoveToFirst(range))
                {
                    oplog.Debug("Finished, no matching records found");
                    stats.EndCondition = EndCondition.EndRange;
                    yield break;
                }

                while (true)
                {
                    ++stats.ScannedEventCount;
                    StorageEvent matchingEvent;
                    if (TryGetMatchingEvent(out matchingEvent, out lastReadArrivalOrder, out lastReadTicks))
                    {
                        ++stats.MatchingEventCount;
                        yield return matchingEvent;
                    }

                    // MaximumToScan counts every record read, matching or not; with a limit of 1
                    // the loop stops after the first record.
                    if (range.MaximumToScan != null && stats.ScannedEventCount == range.MaximumToScan)
                    {
                        stats.EndCondition = EndCondition.MaximumScanned;
                        break;
                    }

                    // A short circuit needs at least one match. With ShortCircuitAfter 100 and the
                    // first match at the 150th record, that match is yielded and the loop stops;
                    // with no match, scanning goes on.
                    if (stats.MatchingEventCount > 0 && range.ShortCircuitAfter != null &&
                        stats.ScannedEventCount >= range.ShortCircuitAfter)
                    {
                        stats.EndCondition = EndCondition.ShortCircuit;
                        break;
                    }

                    if (!TryMoveNext())
                        break;
                }

                // With no condition set, the loop ended because TryMoveNext failed, at the table
                // end or at the index range limit.
                if (stats.EndCondition == EndCondition.None)
                    stats.EndCondition = EndCondition.EndRange;

                oplog.Debug("Finished, {ScannedCount} scanned, {MatchingCount} retrieved, ended with {EndCondition}",
                    stats.ScannedEventCount, stats.MatchingEventCount, stats.EndCondition);
            }
            finally
            {
                // LastReadKey is built from the last record read, whether or not it matched.
                if (stats.ScannedEventCount != 0)
                    stats.LastReadKey = StorageEvent.MakeKey(lastReadArrivalOrder, lastReadTicks);

                ResetAfterUse();
            }
        }

        void DeleteCurrent()
        {
            Api.JetDelete(_session.SessionId, _events);
        }

        bool SetRangeIndex(StorageRange storageRange)
        {
            // The index range is reset before repositioning so a limit left on the table cursor
            // cannot cut the new seek short.
            Api.JetSetCurrentIndex(_session.SessionId, _events, ArrowOfTimeIndexName);
            Api.ResetIndexRange(_session.SessionId, _events);
            return storageRange.Direction == TraversalDirection.Forward
                ? SetForwardRange(storageRange)
                : SetBackwardRange(storageRange);
        }

        bool SetRangeIndexLimit(StorageRange storageRange)
        {
            return storageRange.Direction == TraversalDirection.Forward
                ? SetForwardRangeLimit(storageRange)
                : SetBackwardRangeLimit(storageRange);
        }

        /// <summary>
        /// Forward start seeks the first record at or after RangeStartUtc's ticks, or else the
        /// first record of all.
        /// </summary>
        bool SetForwardRange(StorageRange storageRange)
        {
            if (storageRange.RangeStartUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeStartUtc.Value.Ticks,
                    MakeKeyGrbit.NewKey);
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

        /// <summary>
        /// Forward end sets an upper limit at RangeEndUtc's ticks, so TryMove stops there instead
        /// of each record being checked.
        /// </summary>
        bool SetForwardRangeLimit(StorageRange storageRange)
        {
            if (storageRange.RangeEndUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeEndUtc.Value.Ticks,
                    MakeKeyGrbit.NewKey);
                if (!Api.TrySetIndexRange(_session.SessionId, _events, SetIndexRangeGrbit.RangeUpperLimit))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Backward start seeks LT to the last record before RangeEndUtc, matching the exclusive
        /// end, or else the last record.
        /// </summary>
        bool SetBackwardRange(StorageRange storageRange)
        {
            if (storageRange.RangeEndUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeEndUtc.Value.Ticks,
                    MakeKeyGrbit.NewKey);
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

        /// <summary>
        /// Backward end sets an inclusive limit at RangeStartUtc's ticks, matching the inclusive
        /// start.
        /// </summary>
        bool SetBackwardRangeLimit(StorageRange storageRange)
        {
            if (storageRange.RangeStartUtc != null)
            {
                Api.MakeKey(_session.SessionId, _events, storageRange.RangeStartUtc.Value.Ticks,
                    MakeKeyGrbit.NewKey);
                if (!Api.TrySetIndexRange(_session.SessionId, _events, SetIndexRangeGrbit.RangeInclusive))
                    return false;
            }
            return true;
        }
		
        static JET_Move JetDirectionFromStreamDirection(TraversalDirection direction)
        {
            return direction == TraversalDirection.Forward ? JET_Move.Next : JET_Move.Previous;
        }

        /// <summary>
        /// Only the table is disposed; the session belongs to the caller.
        /// </summary>
        public void Dispose()
        {
            if (_events != null) _events.Dispose();
        }
    }
}
