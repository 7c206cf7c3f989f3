/*
 * Describes one end of a key range: either no limit, or a key that is included or excluded, where
 * the unbounded case carries no key.
 */
namespace Flare;

public struct Bound {
    public static Bound Unbounded() { return new Bound(BoundType.Unbounded, null); }
    public static Bound Inclusive(Key value) { return new Bound(BoundType.Inclusive, value); }
    public static Bound Exclusive(Key value) { return new Bound(BoundType.Exclusive, value); }
    
    public Bound(BoundType boundType, Key? value) {
        _boundType = boundType;
        _value = value ?? Key.Empty;
    }

    public BoundType BoundType { get { return _boundType; } }
    public Key? Value {
        get {
            // Returns null whenever the stored key equals Key.Empty, which is what the constructor
            // stores when given a null key.
            if (_value == Key.Empty) { return null; }
            return _value;
        }
    }

    private readonly BoundType _boundType;
    private readonly Key _value;
}
