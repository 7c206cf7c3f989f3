/*
 * A 128-bit key stored as two 64-bit halves, with Big as the high half, convertible to and from
 * UInt128 and Guid and ordered by Big first, then Little.
 */
namespace Flare;

public struct Key: IEquatable<Key>, IComparable<Key> {
    public Key(UInt128 key) : this((UInt64) (key >> 64), (UInt64) (key & UInt64.MaxValue)) {}
    public Key(UInt64 big, UInt64 little) { _big = big; _little = little;  }
    /// <summary>
    /// Reads the Guid's 16 bytes as two UInt64 values in memory order, the first eight into Big;
    /// AsGuid writes them back the same way, so the two round-trip.
    /// </summary>
    public unsafe Key(System.Guid key) { UInt64* attr = (UInt64*)&key; _big = *attr; _little = *(attr + 1); }
    public static implicit operator Key(System.Guid key) { return new Key(key); }
    
    public UInt64 Big { get { return _big; } }
    public UInt64 Little { get { return _little; } }
    
    public static Key Empty { get { return default(Key); } }

    public static bool operator==(Key lhs, Key rhs) { return lhs._big == rhs._big && lhs._little == rhs._little; }
    public static bool operator!=(Key lhs, Key rhs) { return !(lhs == rhs); }
    /// <summary>
    /// Orders by Big, then Little, matching CompareTo on the UInt128 form where Big is the high 64
    /// bits; for example Big 1, Little 0 is greater than Big 0 with any Little.
    /// </summary>
    public static bool operator<(Key lhs, Key rhs) { return lhs._big < rhs._big || (lhs._big == rhs._big && lhs._little < rhs._little); }
    public static bool operator>(Key lhs, Key rhs) { return lhs._big > rhs._big || (lhs._big == rhs._big && lhs._little > rhs._little); }
    public static bool operator>=(Key lhs, Key rhs) { return lhs > rhs || lhs == rhs; }
    public static bool operator<=(Key lhs, Key rhs) { return lhs < rhs || lhs == rhs; }

    public bool Equals(Key other) { return this == other; }
    public int CompareTo(Key other) { return AsUInt128().CompareTo(other.AsUInt128()); }

    public override bool Equals(Object? obj) { return obj is Key other && Equals(other); }
    public override int GetHashCode() { return AsUInt128().GetHashCode(); }

    public unsafe  System.Guid AsGuid() { Guid result = default(System.Guid); *((UInt64*) &result)  = Big; *(((UInt64*) &result) + 1) = Little; return result; }
    public UInt128 AsUInt128() { return (((UInt128) _big) << 64) | (UInt128) _little; }
    public override string ToString() { return AsUInt128().ToString(); }

    /// <summary>
    /// Treats Big as a count of DateTime ticks in UTC; Little is ignored.
    /// </summary>
    public DateTime AsTimestamp() { return new DateTime((long) _big, DateTimeKind.Utc); }
    
    private readonly UInt64 _little;
    private readonly UInt64 _big;
}
