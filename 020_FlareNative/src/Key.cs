using System;

namespace Flare.Native;

/// <summary>
/// A 128-bit key.
/// </summary>
public struct Key
{
    /// <summary>
    /// Field order matters to NewGuid's byte reinterpretation; see there.
    /// </summary>
    private readonly ulong _little;
    private readonly ulong _big;

    /// <summary>
    /// Creates a new key.
    /// </summary>
    /// <param name="big">The high bits.</param>
    /// <param name="little">The low bits.</param>
    public Key(ulong big, ulong little)
    {
        _big = big;
        _little = little;
    }

    /// <summary>
    /// Gets the high bits.
    /// </summary>
    public ulong Big => _big;

    /// <summary>
    /// Gets the low bits.
    /// </summary>
    public ulong Little => _little;

    /// <summary>
    /// Gets an empty key.
    /// </summary>
    public static Key Empty => default;

    /// <summary>
    /// Compares two keys for equality.
    /// </summary>
    /// <param name="lhs">The left hand side.</param>
    /// <param name="rhs">The right hand side.</param>
    /// <returns>True if equal, false otherwise.</returns>
    public static bool operator ==(
        Key lhs,
        Key rhs)
    {
        return lhs._big == rhs._big && lhs._little == rhs._little;
    }

    /// <summary>
    /// Compares two keys for inequality.
    /// </summary>
    /// <param name="lhs">The left hand side.</param>
    /// <param name="rhs">The right hand side.</param>
    /// <returns>True if not equal, false otherwise.</returns>
    public static bool operator !=(
        Key lhs,
        Key rhs)
    {
        return !(lhs == rhs);
    }

    /// <summary>
    /// Compares two keys if one is less than the other.
    /// </summary>
    /// <param name="lhs">The left hand side.</param>
    /// <param name="rhs">The right hand side.</param>
    /// <returns>True if less than, false otherwise.</returns>
    public static bool operator <(
        Key lhs,
        Key rhs)
    {
        // Big is the more significant half, so (1, 0) sorts above (0, ulong.MaxValue). Little only
        // decides when the Big values match.
        return lhs._big < rhs._big
            || (lhs._big == rhs._big && lhs._little < rhs._little);
    }

    /// <summary>
    /// Compares two keys if one is greater than the other.
    /// </summary>
    /// <param name="lhs">The left hand side.</param>
    /// <param name="rhs">The right hand side.</param>
    /// <returns>True if greater than, false otherwise.</returns>
    public static bool operator >(
        Key lhs,
        Key rhs)
    {
        return lhs._big > rhs._big
            || (lhs._big == rhs._big && lhs._little > rhs._little);
    }

    /// <summary>
    /// Compares two keys if one is greater then or equal to the other.
    /// </summary>
    /// <param name="lhs">The left hand side.</param>
    /// <param name="rhs">The right hand side.</param>
    /// <returns>True if greater than or equal, false otherwise.</returns>
    public static bool operator >=(
        Key lhs,
        Key rhs)
    {
        return lhs > rhs || lhs == rhs;
    }

    /// <summary>
    /// Compares two keys if one is less then or equal to the other.
    /// </summary>
    /// <param name="lhs">The left hand side.</param>
    /// <param name="rhs">The right hand side.</param>
    /// <returns>True if less than or equal, false otherwise.</returns>
    public static bool operator <=(
        Key lhs,
        Key rhs)
    {
        return lhs < rhs || lhs == rhs;
    }

    private bool Equals(
        Key other)
    {
        return this == other;
    }

    /// <inheritdoc />
    public override bool Equals(
        object? obj)
    {
        // Null and objects of other types are never equal to a key. A boxed Key is unboxed and
        // compared by value.
        if (obj == null)
        {
            return false;
        }

        if (obj is Key key)
        {
            return Equals(key);
        }

        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Both halves feed the hash, so keys that are equal under == always give equal hashes.
        return (_big.GetHashCode() * 397) ^ _little.GetHashCode();
    }

    /// <summary>
    /// Generates a new key from a UUIDv4.
    /// </summary>
    /// <returns>A <see cref="Key"/> that contains random bits.</returns>
    public static unsafe Key NewGuid()
    {
        var guid = Guid.NewGuid();
        // This reinterprets the 16 bytes of the Guid as a Key, so Key must stay exactly two ulong
        // fields. Their declared order decides which eight bytes become Little and which become
        // Big, so reordering the fields changes the results.
        return *(Key*)&guid;
    }
}
