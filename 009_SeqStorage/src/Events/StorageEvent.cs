/*
 * Holds one stored event: arrival order, UTC timestamp kept as ticks, a hash and the serialized
 * document bytes, all fixed at construction. Static helpers pack a timestamp and an arrival order
 * into a 16-byte Guid key and unpack them again. That lets code holding only a key, such as
 * StorageRange, recover the timestamp.
 */
namespace Seq.Storage.Events
{
    using System;

    [Serializable]
    public class StorageEvent
    {
        readonly long _arrivalOrder;
        /// <summary>
        /// Only ticks are kept; UtcTimestamp always rebuilds the value with kind Utc.
        /// </summary>
        readonly long _utcTimestampTicks;
        readonly uint _hash;
        readonly byte[] _doc;

        /// <summary>
        /// Only Ticks is taken from the argument; its Kind is not checked or converted.
        /// </summary>
        public StorageEvent(long arrivalOrder, DateTime utcTimestamp, uint hash, byte[] doc)
            :this(arrivalOrder, utcTimestamp.Ticks, hash, doc)
        { }

        public StorageEvent(long arrivalOrder, long utcTimestampTicks, uint hash, byte[] doc)
        {
            _arrivalOrder = arrivalOrder;
            _utcTimestampTicks = utcTimestampTicks;
            _hash = hash;
            _doc = doc;
        }

        public long ArrivalOrder { get { return _arrivalOrder; } }
        public DateTime UtcTimestamp { get { return new DateTime(_utcTimestampTicks, DateTimeKind.Utc); } }
        public uint Hash { get { return _hash; } }
        /// <summary>
        /// Returns the stored array itself, so changes made by a caller change this event's
        /// document.
        /// </summary>
        public byte[] Document { get { return _doc; } }

        public Guid MakeKey()
        {
            return MakeKey(_arrivalOrder, _utcTimestampTicks);
        }

        public static Guid MakeKey(long arrivalOrder, DateTime utcTimestamp)
        {
            return MakeKey(arrivalOrder, utcTimestamp.Ticks);
        }

        /// <summary>
        /// The first 8 bytes of the key hold the ticks and the next 8 the arrival order, in the
        /// machine's byte order; UnpackKey reads them back with the same layout.
        /// </summary>
        public static Guid MakeKey(long arrivalOrder, long utcTimestampTicks)
        {
            Guid key;
            unsafe
            {
                long* keyAsLong = (long*)&key; // valid assuming Intel CPU
                *keyAsLong = utcTimestampTicks;
                keyAsLong[1] = arrivalOrder;
            }

            return key;
        }

        public static DateTime UnpackUtcTimestamp(Guid key)
        {
            DateTime utcTimestamp;
            long arrivalOrder;
            UnpackKey(key, out utcTimestamp, out arrivalOrder);
            return utcTimestamp;
        }

        public static void UnpackKey(Guid key, out DateTime utcTimestamp, out long arrivalOrder)
        {
            unsafe
            {
                long* keyAsLong = (long*)&key; // valid assuming Intel CPU
                utcTimestamp = new DateTime(keyAsLong[0], DateTimeKind.Utc);
                arrivalOrder = keyAsLong[1];
            }
        }

        public static Guid IncrementKey(Guid key)
        {
            DateTime utcTimestamp;
            long arrivalOrder;
            UnpackKey(key, out utcTimestamp, out arrivalOrder);

            // Only the arrival-order half changes; the timestamp half stays as it was.
            return MakeKey(arrivalOrder + 1, utcTimestamp);
        }
    }
}
