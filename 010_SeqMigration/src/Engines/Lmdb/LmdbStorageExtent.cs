/*
 * Stores structured events in an LMDB environment, one environment per extent directory. Each
 * event is serialized with DocumentFormat, compressed with Snappy, and stored under a 16-byte key
 * built from its timestamp and arrival order. Add writes a batch in one write transaction. Get
 * walks a read-only cursor from the first key and rebuilds each event from its key and value. The
 * key encoding and decoding must stay in step for reads to return the right timestamps.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Flare.Events;
using Flare.Util.Threading;
using Flare.Storage.Lmdb;
using LightningDB;
using Serilog;
using Snappy;
using DocumentFormat = Seq.Migration.Engines.Lmdb.Formatting.DocumentFormat;

namespace Seq.Migration.Engines.Lmdb
{
    internal class LmdbStorageExtent : StorageExtent
    {
        private static readonly ArrayPool<byte> Buffers = ArrayPool<byte>.Shared;
        
        private readonly LightningEnvironment _env;
        private bool _isDisposed;

        public LmdbStorageExtent(ExtentRange range, string dataFilePath, long maximumExtentBytes) : base(range, dataFilePath)
        {
            Log.Debug("Opening LMDB extent on {DataFilePath}", DataFilePath);
            var dataDirPath = Path.GetDirectoryName(DataFilePath);
            // The environment opens on the data file's directory rather than on the file itself.
            _env = new LightningEnvironment(dataDirPath!)
            {
                MapSize = maximumExtentBytes,
            };
            // NoThreadLocalStorage keeps read transactions from being tied to a thread, so the Get
            // iterator can resume on a different thread than the one that opened it.
            _env.Open(EnvironmentOpenFlags.NoThreadLocalStorage);
        }

        public override void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                _env.Dispose();
            }
        }

        public override void Add(StructuredEvent[] events)
        {
            if (events == null)
                throw new ArgumentNullException(nameof(events));
            RequireNotDisposed();
            
            // A null element throws before Commit, so none of the batch is committed.
            using var tx = _env.BeginTransaction();
            using var db = tx.OpenDatabase();

            foreach (var evt in events)
            {
                if (evt == null) throw new ArgumentException("Events array may not contain null.");
                var formattedBytes = SnappyCodec.Compress(DocumentFormat.EventToClefMinus(evt));
                var key = ToKey(evt.UtcTimestamp, evt.ArrivalOrder);
                tx.Put(db, key, formattedBytes);
            }
            
            tx.Commit();
        }

        public override IEnumerable<StructuredEvent> Get(CancellationToken cancel)
        {
            RequireNotDisposed();
            
            // The read-only transaction and cursor stay open for as long as the caller is
            // enumerating, and are released when enumeration ends or the enumerator is disposed.
            using var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly);
            using var db = tx.OpenDatabase();
            using var cursor = tx.CreateCursor(db);

            var read = cursor.MoveToFirst();
            var pCancel = PeriodicCancellationToken.ForStorageOperation(cancel);
            while (read)
            {
                pCancel.ThrowIfCancellationRequested();
                var (key, value) = cursor.Current;
                FromKey(key, out var timestamp, out var arrivalOrder);
                var evt = Rehydrate(value, arrivalOrder, timestamp);
                yield return evt;
                read = cursor.MoveNext();
            }
            
            pCancel.ForceThrowIfCancellationRequested();
        }

        /// <summary>
        /// The decompressed bytes live in a pooled buffer that is returned as soon as
        /// deserialization finishes, so nothing may keep a reference to it.
        /// </summary>
        static StructuredEvent Rehydrate(byte[] compressed, long lastReadArrivalOrder, DateTime lastReadTimestamp)
        {
            var decompressedSize = SnappyCodec.GetUncompressedLength(compressed);
            var bytes = Buffers.Rent(decompressedSize);
            try
            {
                SnappyCodec.Uncompress(compressed, 0, compressed.Length, bytes, 0);
                return DocumentFormat.EventFromClefMinus(bytes, lastReadArrivalOrder, lastReadTimestamp);
            }
            finally
            {
                Buffers.Return(bytes);
            }
        }

        private void RequireNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(typeof(LmdbStorageExtent).FullName);
        }

        /// <summary>
        /// BitConverter produces bytes in machine order, and reversing them gives big-endian on
        /// little-endian hosts, so LMDB's byte-wise key order sorts by ticks first and then by
        /// arrival order. For example, ticks 1 and order 2 give eight bytes ending in 01 followed
        /// by eight bytes ending in 02.
        /// </summary>
        private static byte[] ToKey(DateTime utcTimestamp, long arrivalOrder = 0)
        {
            var timestampBytes = BitConverter.GetBytes(utcTimestamp.Ticks);
            Array.Reverse(timestampBytes);
            var orderBytes = BitConverter.GetBytes(arrivalOrder);
            Array.Reverse(orderBytes);
            return timestampBytes.Concat(orderBytes).ToArray();
        }

        private static void FromKey(byte[] bytes, out DateTime utcTimestamp, out long arrivalOrder)
        {
            var tsCopy = new byte[8];
            Array.Copy(bytes, 0, tsCopy, 0, 8);
            Array.Reverse(tsCopy, 0, 8);
            // The key carries only ticks, so the rebuilt DateTime has an unspecified kind.
            utcTimestamp = new DateTime(BitConverter.ToInt64(tsCopy));

            var orderCopy = new byte[8];
            Array.Copy(bytes, 8, orderCopy, 0, 8);
            Array.Reverse(orderCopy);
            arrivalOrder = BitConverter.ToInt64(orderCopy);
        }
    }
}
