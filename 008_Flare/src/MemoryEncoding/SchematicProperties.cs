using System.Collections;
using System.Collections.Generic;

namespace Flare.MemoryEncoding {
  /// <summary>
  /// An IReadOnlyDictionary implementation backed by a pair of arrays acting as parallel values, as described by a schema.
  /// 
  /// The keys are held by a <see cref="PropertySchema"/>, which can be shared between documents that have identical
  /// sets of keys, while each instance holds only its own values. <see cref="Count"/> is an O(1) operation.
  /// </summary>
  public class SchematicProperties : IReadOnlyDictionary<string, object?> {
    /// <summary>
    /// At 10 or more properties, ReadObject builds a Dictionary instead of this type.
    /// </summary>
    public const int DictionaryAccessTimePerformanceThreshold = 10;

    private readonly PropertySchema _schema;
    private readonly object?[] _values;

    /// <summary>
    /// Values must be as long as the schema's keys and in the same order; neither is checked here.
    /// </summary>
    public SchematicProperties(PropertySchema schema, object?[] values) {
      _schema = schema;
      _values = values;
    }

    public static SchematicProperties Empty { get; } = new(PropertySchema.Empty, new object[0]);

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() {
      foreach (var key in _schema.Keys) {
        // Each value is looked up by key again, so one enumeration takes time quadratic in the key
        // count.
        yield return new(key, _schema.GetValue(_values, key));
      }
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    /// <summary>
    /// Taken from the values array, so it is only correct when that array matches the schema's
    /// length.
    /// </summary>
    public int Count => _values.Length;

    public bool ContainsKey(string key) => _schema.ContainsKey(key);

    public bool TryGetValue(string key, out object? value) => _schema.TryGetValue(_values, key, out value);

    public object? this[string key] => _schema.GetValue(_values, key);
    /// <summary>
    /// Returns the schema keys.
    /// </summary>
    public IEnumerable<string> Keys => _schema.Keys;
    /// <summary>
    /// Returns the positional values of this collection of properties.
    /// </summary>
    public IEnumerable<object?> Values => _values;
  }
}
