namespace Seq.Engine.Structured;

/// <summary>
/// Represents the schema of a set of properties.
/// Maintains a list of symbol IDs in the same order as the property values.
/// </summary>
public class PropertySchema : IEquatable<PropertySchema>
{
    public static PropertySchema Empty { get; } = new PropertySchema(Array.Empty<string>());

    readonly string[] _keys;
    /// <summary>
    /// -1 marks the hash as not yet computed, so a schema whose real hash is -1 is recomputed on
    /// every call.
    /// </summary>
    int _cachedHash = -1;

    /// <summary>
    /// The array is stored, not copied. Changing it afterwards would leave the cached hash stale.
    /// </summary>
    public PropertySchema(string[] keys)
    {
        _keys = keys;
    }

    public IEnumerable<string> Keys => _keys;

    /// <summary>
    /// Values must be aligned by index with the keys.
    /// </summary>
    public object GetValue(object[] values, string key)
    {
        if (!TryGetValue(values, key, out object value))
            throw new KeyNotFoundException("The key was not found in the property set.");

        return value;
    }

    public bool ContainsKey(string key)
    {
        // A for loop is much, much faster than Contains for small collections, which is an assumption guiding this design.
        // Too, this is admittedly no big loss compared to the performance increase of aligning property and value indicesources.
        for (int i = 0; i < _keys.Length; i++)
            if (_keys[i] == key)
                return true;

        return false;
    }

    public bool TryGetValue(object[] values, string key, out object value)
    {
        // A for loop is much, much faster than Contains for small collections, which is an assumption guiding this design.
        // Too, this is admittedly no big loss compared to the performance increase of aligning property and value indicesources.
        for (int i = 0; i < _keys.Length; i++)
        {
            if (_keys[i] == key)
            {
                // A values array shorter than the keys throws IndexOutOfRangeException here.
                value = values[i];
                return true;
            }
        }

        value = null!;
        return false;
    }

    public bool Equals(PropertySchema? other)
    {
        // The cached hash gives a cheap rejection before the key-by-key comparison.
        if (other is null || other._keys.Length != _keys.Length || other.GetHashCode() != GetHashCode())
            return false;

        for (int i = 0; i < _keys.Length; i++)
        {
            if (_keys[i] != other._keys[i])
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as PropertySchema);
    }

    public override int GetHashCode()
    {
        if (_cachedHash != -1)
            return _cachedHash;

        // XOR whilst multiplying each key hash by its index to avoid bucketing collisions with anagrams.
        int hash = 0;
        for (int i = 0; i < _keys.Length; i++)
        {
            // string hash codes vary between processes, so this hash must not be persisted.
            hash ^= _keys[i].GetHashCode() * i;
        }

        _cachedHash = hash;
        return _cachedHash;
    }

    /// <summary>
    /// Keys and values follow dictionary enumeration order, and equality depends on order, so the
    /// same keys in a different order produce unequal schemas.
    /// </summary>
    public static void FromDictionary(Dictionary<string, object?> properties, out PropertySchema schema, out object?[] values)
    {
        string[] keys = new string[properties.Count];
        values = new object?[properties.Count];
        int index = 0;
        foreach (KeyValuePair<string, object?> item in properties)
        {
            keys[index] = item.Key;
            values[index] = item.Value;
            index++;
        }

        schema = new PropertySchema(keys);
    }
}
