using System.Collections;

namespace Seq.Engine.Structured;

/// <summary>
/// Implementation of read-only dictionary using scheme shared between instances.
/// Names are resolved directly and do not include any additional interning or dictionary lookups.
/// Dictionary is typically to expensive to create on every log event because there are too many entries.
/// </summary>
public class SchematicProperties : IReadOnlyDictionary<string, object?>
{
    public const int DictionaryAccessTimePerformanceThreshold = 10;

    public static SchematicProperties Empty { get; } = new SchematicProperties(PropertySchema.Empty, Array.Empty<object?>());

    readonly PropertySchema _schema;
    readonly object?[] _values;

    /// <summary>
    /// Values must be aligned by index with the schema's keys. Neither the values nor the schema is
    /// copied.
    /// </summary>
    public SchematicProperties(PropertySchema schema, object?[] values)
    {
        _schema = schema;
        _values = values;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
    {
        foreach (string key in _schema.Keys)
        {
            // Each key is looked up again by linear scan, so enumerating is quadratic in the key
            // count. A duplicate key would yield its first value twice.
            yield return new KeyValuePair<string, object?>(key, _schema.GetValue(_values, key));
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Count is taken from the values, which assumes they match the keys one to one.
    /// </summary>
    public int Count => _values.Length;
    public bool ContainsKey(string key) => _schema.ContainsKey(key);
    public bool TryGetValue(string key, out object? value) => _schema.TryGetValue(_values, key, out value);
    public object? this[string key] => _schema.GetValue(_values, key);
    public IEnumerable<string> Keys => _schema.Keys;
    public IEnumerable<object?> Values => _values;
}
