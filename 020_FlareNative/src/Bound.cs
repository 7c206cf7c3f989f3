using Flare.Native.Ffi;

namespace Flare.Native;

/// <summary>
/// Represents a bound in a query range.
/// </summary>
public struct Bound
{
    private readonly BoundType _boundType;
    private readonly Key _value;

    /// <summary>
    /// An unbounded query range bound.
    /// </summary>
    public static Bound Unbounded()
    {
        return new(BoundType.Unbounded, null);
    }

    /// <summary>
    /// A query bounded inclusively at the given key.
    /// </summary>
    public static Bound Inclusive(Key value)
    {
        return new(BoundType.Inclusive, value);
    }

    /// <summary>
    /// A query bounded exclusively at the given key.
    /// </summary>
    public static Bound Exclusive(Key value)
    {
        return new(BoundType.Exclusive, value);
    }

    /// <param name="boundType">The bound type.</param>
    /// <param name="value">
    /// A value for use with bounded queries or <see langword="null"/> for use with unbounded queries.
    /// </param>
    public Bound(BoundType boundType, Key? value)
    {
        _boundType = boundType;
        // A null key is stored as Key.Empty, so the struct never holds a null key; the Value
        // getter maps Key.Empty back to null.
        _value = value ?? Key.Empty;
    }

    public BoundType BoundType => _boundType;
    /// <summary>
    /// Key.Empty also marks "no value", so an Inclusive or Exclusive bound built with Key.Empty
    /// reports a null Value.
    /// </summary>
    public Key? Value => _value != Key.Empty ? _value : null;
}
