/*
 * Stores and reads structured events in a standalone native Flare store. Add writes each batch in
 * one write session keyed by timestamp ticks and arrival order. Get streams events back in arrival
 * order through a pooled buffer that grows when a record does not fit. CoalesceBuffers repeatedly
 * runs empty index passes until the store has nothing left to index or the caller cancels. Every
 * public operation except CoalesceBuffers first rejects use after Dispose.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Flare.Events;
using Flare.Native;
using Flare.Storage;
using Flare.Storage.Formatting;
using Flare.Util.Threading;
using Serilog;

namespace Seq.Migration.Engines.Flare
{
    internal class FlareStorageExtent : StorageExtent
    {
        static readonly ArrayPool<byte> ArrayPool = ArrayPool<byte>.Shared;
        /// <summary>
        /// Starting size of the rented read buffer; TryGetNext replaces it with a larger rental
        /// whenever the store reports a record needs more room.
        /// </summary>
        const int InitialReadBufferSize = 4096;

        readonly global::Flare.Native.Store _store;
        bool _isDisposed;

        public FlareStorageExtent(ExtentRange range, string dataFilePath) : base(range, dataFilePath)
        {
            Log.Debug("Opening Flare extent on {DataFilePath}", DataFilePath);
            // The data file's directory is created before the store opens, so a fresh extent path
            // does not need to exist beforehand.
            Directory.CreateDirectory(Path.GetDirectoryName(DataFilePath)!);
            _store = global::Flare.Native.Store.OpenStandalone(DataFilePath, false);
        }

        public override void Dispose()
        {
            // The flag makes Dispose idempotent and makes later Add or Get calls throw
            // ObjectDisposedException.
            if (!_isDisposed)
            {
                _isDisposed = true;
                _store?.Dispose();
            }
        }

        public override void Add(StructuredEvent[] events)
        {
            if (events == null)
                throw new ArgumentNullException(nameof(events));
            RequireNotDisposed();

            // All events in the batch go through one writer; if a null element throws midway,
            // Commit is never reached and the batch is not committed.
            using var writer = _store.BeginWrite();
            foreach (var evt in events)
            {
                if (evt == null) throw new ArgumentException("Events array may not contain null.");
                var formattedBytes = DocumentFormat.EventToClefMinus(evt);
                // The key pairs the UTC timestamp ticks with the arrival order, so two events with
                // the same timestamp still get distinct keys.
                var key = new Key((ulong) evt.UtcTimestamp.Ticks, (ulong) evt.ArrivalOrder);
                writer.Put(key, formattedBytes);
            }

            writer.Commit();
        }

        /// <summary>
        /// Because this is an iterator, the disposed check, buffer rental and reader open all run
        /// on the first MoveNext, not when Get is called.
        /// </summary>
        public override IEnumerable<StructuredEvent> Get(CancellationToken cancel)
        {
            RequireNotDisposed();
            var buffer = ArrayPool.Rent(InitialReadBufferSize);

            try
            {
                // Both bounds are unbounded, so the read covers the whole store in arrival order.
                using var reader = _store.BeginRead(new global::Flare.Native.Range(Bound.Unbounded(), Bound.Unbounded()), Ordering.Arrival);
                var pCancel = PeriodicCancellationToken.ForStorageOperation(cancel);
                while (TryGetNext(reader, ref buffer, out var current))
                {
                    // Cancellation is checked through the periodic token on each event, then
                    // checked once more after the last event before the iterator finishes.
                    pCancel.ThrowIfCancellationRequested();
                    var evt = ReadEvent(current);
                    yield return evt;
                }
                pCancel.ForceThrowIfCancellationRequested();
            }
            finally
            {
                // TryGetNext may have swapped the buffer through the ref parameter, so this
                // returns whichever rental is current; the older ones were already returned there.
                ArrayPool.Return(buffer);
            }
        }

        public void CoalesceBuffers(CancellationToken cancel)
        {
            Log.Debug("Coalescing ingest buffers");
            // The do-while makes at least one index attempt even if cancellation was already
            // requested.
            do
            {
                // An empty GUID array is passed, and a false result means no indexing work could
                // be started, which ends the loop.
                if (!_store.TryBeginIndex(Array.Empty<Guid>(), out var indexer))
                    break;

                using var _ = indexer;
                indexer.Commit();
            } while (!cancel.IsCancellationRequested);
        }

        void RequireNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(typeof(FlareStorageExtent).FullName);
        }

        /// <summary>
        /// Ticks are taken from the key's Big half and arrival order from its Little half; the
        /// timestamp is always treated as UTC.
        /// </summary>
        static StructuredEvent ReadEvent(ReadResult current)
        {
            current.GetData(out var encodedInstant, out var encoded);
            var timestamp = new DateTime((long) encodedInstant.Big, DateTimeKind.Utc);
            var arrivalOrder = (long) encodedInstant.Little;
            return DocumentFormat.EventFromClefMinus(encoded, arrivalOrder, timestamp, null);
        }

        static bool TryGetNext(global::Flare.Native.Reader reader, ref byte[] buffer, out ReadResult current)
        {
            var result = reader.TryReadNext(buffer);
            // The loop repeats until the buffer is large enough: the undersized buffer goes back
            // to the pool and a buffer of at least the required size is rented before retrying the
            // same read.
            while (result.IsBufferTooSmall(out var required))
            {
                ArrayPool.Return(buffer);
                buffer = ArrayPool.Rent(required);
                result = reader.TryReadNext(buffer);
            }

            // A done result means no more records, and the caller's loop ends.
            if (result.IsDone)
            {
                current = default;
                return false;
            }

            current = result;
            return true;
        }
    }
}
