/*
 * Holds an event's arrival order, timestamp ticks and encoded document, and packs the first two
 * into a 128-bit Guid key. The ticks fill the key's first eight bytes and the arrival order its
 * last eight, and UnpackKey reads them back in the same layout.
 */
using Flare;

namespace Seq.Engine.Storage;

public class StorageEvent
{
    readonly long _arrivalOrder;
    readonly long _utcTimestampTicks;
    readonly byte[] _doc;

    public StorageEvent(long arrivalOrder, DateTime utcTimestamp, byte[] doc) :
        this(arrivalOrder, utcTimestamp.Ticks, doc)
    {
    }

    public StorageEvent(long arrivalOrder, long utcTimestampTicks, byte[] doc)
    {
        _arrivalOrder = arrivalOrder;
        _utcTimestampTicks = utcTimestampTicks;
        _doc = doc;
    }

    public long ArrivalOrder => _arrivalOrder;

    public DateTime UtcTimestamp => FlareConvert.TimestampFromTicks(_utcTimestampTicks);

    public byte[] Document => _doc;

    public Guid MakeKey() => MakeKey(_arrivalOrder, _utcTimestampTicks);

    public static Guid MakeKey(long arrivalOrder, DateTime utcTimestamp) => MakeKey(arrivalOrder, utcTimestamp.Ticks);

    public static unsafe Guid MakeKey(long arrivalOrder, long utcTimestampTicks)
    {
        // Fast conversion from (`DateTime`, `long`) to 128-bit `Guid`. Assumes that the
        // local byte order is LSB (all target platforms are like this).

        Guid key = default;
        long* ptr = (long*)&key;
        // Example: ticks T and arrival order 5 give a key whose first eight bytes hold T and last
        // eight hold 5, each in native byte order.
        ptr[0] = utcTimestampTicks;
        ptr[1] = arrivalOrder;
        return key;
    }

    public static DateTime UnpackUtcTimestamp(Guid key)
    {
        UnpackKey(key, out var ts, out _);
        return ts;
    }

    public static unsafe void UnpackKey(Guid key, out DateTime utcTimestamp, out long arrivalOrder)
    {
        // Inverse of the above.

        long* ptr = (long*)&key;
        // The timestamp is rebuilt with Utc kind; ticks outside the DateTime range throw
        // ArgumentOutOfRangeException.
        utcTimestamp = new DateTime(*ptr, DateTimeKind.Utc);
        arrivalOrder = ptr[1];
    }
}
