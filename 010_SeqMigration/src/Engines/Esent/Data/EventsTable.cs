/*
 * Reads and writes rows of an ESENT events table whose document column may be Snappy-compressed
 * bytes, raw bytes or Unicode text. The constructor opens the table through the session and probes
 * the columns once, preferring compressed, then raw bytes, then text. Add and Get both branch on
 * the resulting flags, so rows are read back in the same format they were written. Add inserts a
 * batch inside one transaction. Get moves to the ArrowOfTime index and lazily yields every row in
 * that order, checking for cancellation as it goes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Flare.Events;
using Flare.MemoryEncoding;
using Flare.Util.Threading;
using Microsoft.Isam.Esent.Interop;
using Seq.Storage.Isam;
using Seq.Migration.Engines.Esent.Formatting;
using Serilog;
using Snappy;

namespace Seq.Migration.Engines.Esent.Data {
    internal sealed class EventsTable : IDisposable {
        public const string EventsTableName = "Events";
        public const string ArrivalOrderColumnName = "ArrivalOrder";
        public const string HashColumnName = "Hash";
        public const string TimestampUtcTicksColumnName = "TimestampUtcTicks";
        public const string DocumentSnappyBytesColumnName = "DocumentSnappyBytes";
        public const string DocumentBytesColumnName = "DocumentBytes";
        public const string DocumentColumnName = "Document";
        public const string ArrowOfTimeIndexName = "ArrowOfTime";

        /// <summary>
        /// The shared pool supplies scratch buffers for Snappy decompression; a rented array can be
        /// longer than requested, which is why reads copy out of it.
        /// </summary>
        private static readonly ArrayPool<byte> Buffers = ArrayPool<byte>.Shared;

        private readonly SeqDBSession _session;
        private readonly Table _events;
        private readonly JET_COLUMNID _arrivalOrderColumn;
        private readonly JET_COLUMNID _timestampUtcTicksCol;
        private readonly JET_COLUMNID _hashCol;
        private readonly JET_COLUMNID _documentCol;
        private readonly JET_COLUMNID _documentBytesCol;
        private readonly JET_COLUMNID _documentCompressedBytesCol;

        /// <summary>
        /// At most one of these flags is true, because the constructor returns as soon as the
        /// compressed column is found; if both are false, the text column is used.
        /// </summary>
        private readonly bool _compressed;
        private readonly bool _binary;

        public EventsTable(SeqDBSession session) {
            if (session == null) {
                throw new ArgumentNullException(nameof(session));
            }

            _session = session;
            // The arrival order, timestamp and hash columns are required, since they are looked up
            // by indexer rather than with TryGetValue.
            _session.OpenTable(EventsTableName, out _events, out var columns);
            _arrivalOrderColumn = columns[ArrivalOrderColumnName];
            _timestampUtcTicksCol = columns[TimestampUtcTicksColumnName];
            _hashCol = columns[HashColumnName];

            // An early return leaves the other document column ids at their defaults, which is
            // harmless because only the column matching the flag is ever touched.
            _compressed = columns.TryGetValue(DocumentSnappyBytesColumnName, out _documentCompressedBytesCol);
            if (_compressed) {
                return;
            }
            _binary = columns.TryGetValue(DocumentBytesColumnName, out _documentBytesCol);
            if (_binary) {
                return;
            }
            _documentCol = columns[DocumentColumnName];
        }

        /// <summary>
        /// Every row in the batch is saved before the single Commit, so the rows become durable
        /// together; an exception before Commit leaves the transaction uncommitted.
        /// </summary>
        public void Add(StructuredEvent[] evts) {
            if (evts == null) {
                throw new ArgumentNullException(nameof(evts));
            }

            using (var update = _session.BeginTransaction()) {
                foreach (var e in evts) {
                    // The event is serialized once, and the bytes are then stored in whichever
                    // form this table uses.
                    var documentBytes = DocumentFormat.EventToDocument(e);
                    using (var wr = _session.PrepareInsert(_events)) {
                        Api.SetColumn(_session.SessionId, _events, _timestampUtcTicksCol, e.UtcTimestamp.Ticks);
                        Api.SetColumn(_session.SessionId, _events, _arrivalOrderColumn, e.ArrivalOrder);
                        // The Hash column holds the event type value, and TryGetMatchingEvent
                        // reads it back as a UInt32.
                        Api.SetColumn(_session.SessionId, _events, _hashCol, e.EventType);

                        if (_compressed) {
                            var docCompressed = SnappyCodec.Compress(documentBytes);
                            Api.SetColumn(
                                _session.SessionId, _events, _documentCompressedBytesCol,
                                docCompressed
                            );
                        } else if (_binary) {
                            Api.SetColumn(_session.SessionId, _events, _documentBytesCol, documentBytes);
                        } else {
                            // For text tables the document bytes are decoded to a string and
                            // stored as UTF-16; reads reverse this with Serializer.Encode.
                            var documentText = Serializer.Decode(documentBytes);
                            Api.SetColumn(
                                _session.SessionId, _events, _documentCol, documentText,
                                Encoding.Unicode
                            );
                        }

                        // Save completes the insert that PrepareInsert started; without it the row
                        // would not be written.
                        wr.Save();
                    }
                }

                update.Commit(CommitTransactionGrbit.None);
            }
        }

        private bool TryMoveToFirst() {
            return SetRangeIndex();
        }

        /// <summary>
        /// Reads the row at the current cursor position and always returns true. The three .Value
        /// calls throw if any of those columns is null.
        /// </summary>
        private bool TryGetMatchingEvent(out StructuredEvent matchingEvent) {
            var arrivalOrder = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _arrivalOrderColumn).Value;
            var ticks = Api.RetrieveColumnAsInt64(_session.SessionId, _events, _timestampUtcTicksCol).Value;
            var eventsType = Api.RetrieveColumnAsUInt32(_session.SessionId, _events, _hashCol).Value;


            StructuredEvent eventRecordFromDb;
            if (_compressed) {
                var compressedByte = Api.RetrieveColumn(_session.SessionId, _events, _documentCompressedBytesCol);
                // Snappy stores the uncompressed length up front, so the rented buffer can be
                // sized before decompressing.
                var byteDecompressedLength = SnappyCodec.GetUncompressedLength(compressedByte);
                var decompressed = Buffers.Rent(byteDecompressedLength);
                try {
                    SnappyCodec.Uncompress(compressedByte, 0, compressedByte.Length, decompressed, 0);
                    // The document is copied into an array of the exact length because the rented
                    // buffer may be longer (for example 1024 bytes for a 1000-byte document) and
                    // must go back to the pool.
                    var document = new byte[byteDecompressedLength];
                    Array.Copy(decompressed, document, byteDecompressedLength);
                    eventRecordFromDb = DocumentFormat.DocumentToEvent(arrivalOrder, ticks, eventsType, document);
                }
                finally {
                    // The buffer is returned even if decompression or DocumentToEvent throws.
                    Buffers.Return(decompressed);
                }
            }
            else {
                // Despite its name, this variable holds the raw bytes, or the text re-encoded to
                // bytes, because these formats need no decompression.
                var decompressed = _binary
                    ? Api.RetrieveColumn(_session.SessionId, _events, _documentBytesCol)
                    : Serializer.Encode(Api.RetrieveColumnAsString(_session.SessionId, _events, _documentCol,
                        Encoding.Unicode));

                eventRecordFromDb = DocumentFormat.DocumentToEvent(arrivalOrder, ticks, eventsType, decompressed);
            }

            matchingEvent = eventRecordFromDb;

            return true;
        }

        private bool TryMoveNext() {
            return Api.TryMove(_session.SessionId, _events, JET_Move.Next, MoveGrbit.None);
        }

        /// <summary>
        /// Enumeration moves the table's own cursor, so two enumerations running at the same time
        /// would move each other's position.
        /// </summary>
        public IEnumerable<StructuredEvent> Get(CancellationToken cancel = default(CancellationToken)) {
            if (!TryMoveToFirst()) {
                Log.Debug("Finished, no matching records found");
                yield break;
            }

            var pcc = PeriodicCancellationToken.ForStorageOperation(cancel);
            do {
                pcc.ThrowIfCancellationRequested();
                StructuredEvent e;
                if (TryGetMatchingEvent(out e)) {
                    yield return e;
                }
            } while (TryMoveNext());

            // This final forced check reports a cancellation that was requested during the last
            // rows, even if the periodic checks skipped it.
            pcc.ForceThrowIfCancellationRequested();
        }

        private bool SetRangeIndex() {
            // Switching to ArrowOfTime and clearing any index range makes the scan cover the whole
            // table in that index's order.
            Api.JetSetCurrentIndex(_session.SessionId, _events, ArrowOfTimeIndexName);
            Api.ResetIndexRange(_session.SessionId, _events);
            // Returns false when the table is empty, and Get then yields nothing.
            if (!Api.TryMoveFirst(_session.SessionId, _events))
                return false;
            return true;
        }

        public void Dispose() {
            // Only the table handle is released here; the session belongs to the caller.
            _events?.Dispose();
        }
    }
}
