/*
 * Holds a stored event's arrival order, UTC timestamp ticks, hash and serialized document, and
 * packs the timestamp and arrival order into a Guid key. MakeKey writes the ticks into the first
 * eight bytes of the Guid and the arrival order into the last eight; UnpackKey reads them back the
 * same way. IncrementKey steps to the next arrival order at the same timestamp.
 * StorageEventCreationData carries the same data without an arrival order.
 */
using System;
using System.Runtime.InteropServices;

namespace Flare.Storage
{
    public class StorageEvent
    {
        readonly long _arrivalOrder;
        readonly long _utcTimestampTicks;
        readonly uint _hash;
        readonly byte[] _doc;

        public StorageEvent(long arrivalOrder, DateTime utcTimestamp, uint hash, byte[] doc)
        : this(arrivalOrder, utcTimestamp.Ticks, hash, doc)
        {
        }

        public StorageEvent(long arrivalOrder, long utcTimestampTicks, uint hash, byte[] doc)
        {
            _arrivalOrder = arrivalOrder;
            _utcTimestampTicks = utcTimestampTicks;
            _hash = hash;
            _doc = doc;
        }

        public long ArrivalOrder => _arrivalOrder;

        /// <summary>
        /// Only ticks are stored, so a new DateTime with Kind Utc is created on each read.
        /// </summary>
        public DateTime UtcTimestamp => new DateTime(_utcTimestampTicks, DateTimeKind.Utc);

        public uint Hash => _hash;

        public byte[] Document => _doc;

        public Guid MakeKey()
        {
            return MakeKey(_arrivalOrder, _utcTimestampTicks);
        }

        public static Guid MakeKey(long arrivalOrder, DateTime utcTimestamp)
        {
            return MakeKey(arrivalOrder, utcTimestamp.Ticks);
        }

        public static Guid MakeKey(long arrivalOrder, long utcTimestampTicks)
        {
            Guid k = default;
            unsafe
            {
                // Reinterprets the 16-byte Guid as two longs in machine byte order; for example,
                // ticks T and arrival order 7 give a key holding T then 7, and IncrementKey on it
                // yields T then 8.
                long* p = (long*)&k;
                p[0] = utcTimestampTicks;
                p[1] = arrivalOrder;
            }
            return k;
        }

        public static DateTime UnpackUtcTimestamp(Guid key)
        {
            UnpackKey(key, out var utcTimestamp, out var arrivalOrder);
            return utcTimestamp;
        }

        public static void UnpackKey(Guid key, out DateTime utcTimestamp, out long arrivalOrder)
        {
            unsafe
            {
                long* p = (long*) &key;
                utcTimestamp = new DateTime(p[0], DateTimeKind.Utc);
                arrivalOrder = p[1];
            }
        }

        public static Guid IncrementKey(Guid key)
        {
            UnpackKey(key, out var utcTimestamp, out var arrivalOrder);
            return MakeKey(arrivalOrder + 1, utcTimestamp);
        }
    }

    public readonly struct StorageEventCreationData
    {
        public StorageEventCreationData(DateTime utcTimestamp, uint hash, byte[] doc)
        {
            UtcTimestamp = utcTimestamp;
            Hash = hash;
            Document = doc;
        }

        public DateTime UtcTimestamp { get; }

        public uint Hash { get; }

        public byte[] Document { get; }

        public Events.StructuredEvent ToEphemeralStructuredEvent()
        {
            // Creation data has no arrival order, so the key uses 0, and the document is
            // deserialized again on each call.
            return new Events.StructuredEvent(
              StorageEvent.MakeKey(0, this.UtcTimestamp),
              Hash,
              MemoryEncoding.Serializer.Deserialize(Document)
              );
        }
    }
}
