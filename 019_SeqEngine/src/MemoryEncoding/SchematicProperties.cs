/*
 * Exposes a PropertySchema's key array and a parallel value array as a read-only string-keyed
 * dictionary. Each lookup goes to the schema's linear scan over its keys, and the value comes from
 * the same index in the value array. Count comes from the value array, so both arrays must be the
 * same length.
 */
using System.Collections;

namespace Seq.Engine.MemoryEncoding;

/// <summary>
/// An implementation of <see cref="IReadOnlyDictionary{TKey,TValue}" /> based on two parallel
/// arrays: one of keys and another of values. These sub-objects are assumed to be shared.
/// </summary>
public class SchematicProperties : IReadOnlyDictionary<string, object?>
{
    /// <summary>
    /// Serializer builds this type only for objects with fewer than this many properties, and a
    /// Dictionary for larger ones.
    /// </summary>
    public const int DictionaryAccessTimePerformanceThreshold = 10;
        
    readonly PropertySchema _schema;
    readonly object[] _values;
        
    public static SchematicProperties Empty { get; } = new(PropertySchema.Empty, Array.Empty<object>());

    public SchematicProperties(PropertySchema schema, object[] values)
    {
        _schema = schema;
        _values = values;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        // Each step looks its key up again with a scan; if a key appears twice, the first
        // occurrence's value is yielded for both.
        foreach (var key in _schema.Keys)
            yield return new KeyValuePair<string, object>(key, _schema.GetValue(_values, key));
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public int Count => _values.Length;

    public bool ContainsKey(string key)
    {
        return _schema.ContainsKey(key);
    }

    public bool TryGetValue(string key, out object? value)
    {
        return _schema.TryGetValue(_values, key, out value);
    }

    public object? this[string key] => _schema.GetValue(_values, key);

    public IEnumerable<string> Keys => _schema.Keys;

    public IEnumerable<object> Values => _values;
}
