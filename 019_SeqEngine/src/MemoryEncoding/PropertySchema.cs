using System.Diagnostics.CodeAnalysis;

namespace Seq.Engine.MemoryEncoding;

/// <summary>
/// Two schemas are equal only when they hold the same keys in the same order. Lookups are linear
/// scans over the keys.
/// </summary>
public class PropertySchema : IEquatable<PropertySchema>
{
    // We store this stuff in a flat array for locality of reference, and rely on the extremely
    // JIT compiler-friendly array `.Length` virtual property to elide bounds checks in loop
    // iteration. Since there are fewer than ten properties in most cases, this is much faster
    // than hashing, even assuming a cached hash code.

    readonly string[] _keys;
    /// <summary>
    /// -1 marks "not yet computed". A schema whose hash really is -1 gets recomputed on every call,
    /// which is harmless.
    /// </summary>
    int _cachedHash = -1;

    public static PropertySchema Empty { get; } = new(Array.Empty<string>());

    public PropertySchema(string[] keys)
    {
        _keys = keys;
    }

    public IEnumerable<string> Keys => _keys;

    public object GetValue(object[] values, string key)
    {
        if (!TryGetValue(values, key, out var result))
            throw new KeyNotFoundException("The key was not found in the property set.");

        return result!;
    }

    public bool ContainsKey(string key)
    {
        for (var i = 0; i < _keys.Length; ++i)
            if (_keys[i] == key)
                return true;

        return false;
    }

    public bool TryGetValue(object[] values, string key, out object? value)
    {
        for (var i = 0; i < _keys.Length; ++i)
        {
            if (_keys[i] == key)
            {
                // The values array has to run parallel to the keys, with at least as many entries,
                // or this indexing fails.
                value = values[i]!;
                return true;
            }
        }

        value = null;
        return false;
    }

    public bool Equals(PropertySchema? other)
    {
        if (other == null || other._keys.Length != _keys.Length || other.GetHashCode() != GetHashCode())
            return false;

        for (var i = 0; i < _keys.Length; ++i)
        {
            if (_keys[i] != other._keys[i])
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        var other = obj as PropertySchema;
        return Equals(other);
    }

    public override int GetHashCode()
    {
        if (_cachedHash != -1)
            return _cachedHash;

        // Multiply each string hash code by it's index to get some variation
        // in the final value. Exclusive or satisfies "I'm sure this has a
        // name, but I can't remember it right now".
        var accum = 0;
        for (var i = 0; i < _keys.Length; ++i)
            accum ^= _keys[i].GetHashCode() * i;

        _cachedHash = accum;
        return _cachedHash;
    }

    /// <summary>
    /// The output keeps the dictionary's enumeration order, so equal key sets built in a different
    /// order can produce unequal schemas.
    /// </summary>
    public static void FromDictionary(Dictionary<string, object> properties, out PropertySchema schema, out object[] values)
    {
        var keys = new string[properties.Count];
        values = new object[properties.Count];
        var propIndex = 0;
        foreach (var kv in properties)
        {
            keys[propIndex] = kv.Key;
            values[propIndex] = kv.Value;

            ++propIndex;
        }

        schema = new PropertySchema(keys);
    }
}
