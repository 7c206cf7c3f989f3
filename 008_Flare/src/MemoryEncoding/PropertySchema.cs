/*
 * Holds an ordered list of property keys whose positions index a separate values array, so one
 * schema can describe many value arrays. Lookups scan the keys linearly and return the value at
 * the matching position. Equality compares keys in order, after a cheap check of length and a
 * cached hash.
 */
using System;
using System.Collections.Generic;

namespace Flare.MemoryEncoding {
  /// <summary>
  /// Describes the index-ordered properties in a <see cref="SchematicProperties"/> collection.
  /// </summary>
  public class PropertySchema : IEquatable<PropertySchema> {
    public static PropertySchema Empty { get; } = new(new string[0]);

    public PropertySchema(params string[] keys) {
      _keys = keys;
    }

    public IEnumerable<string> Keys => _keys;

    public object GetValue(object[] values, string key) {
      if (!TryGetValue(values, key, out var value)) {
        throw new KeyNotFoundException("The key was not found in the property set.");
      }

      return value;
    }


    // Initialized to -1 to support checking for recent hash by comparing with -1
    private int _cachedHash = -1;
    private readonly string[] _keys;

    /// <summary>
    /// Checks whether <paramref name="key"/> is one of the <see cref="Keys"/>.
    /// </summary>
    public bool ContainsKey(string key) {
      for (int i = 0; i < _keys.Length; i++) {
        if (_keys[i] == key) {
          return true;
        }
      }
      return false;
    }

    public bool TryGetValue(object[] values, string key, out object? value) {
      for (int i = 0; i < _keys.Length; i++) {
        if (_keys[i] == key) {
          value = values[i];
          return true;
        }
      }

      value = null;
      return false;
    }

    public bool Equals(PropertySchema? other) {
      // Comparing hash codes first lets schemas with different keys usually fail early. Equal
      // hashes still fall through to the key-by-key comparison.
      if (other == null || other._keys.Length != _keys.Length || other.GetHashCode() != GetHashCode()) {
        return false;
      }

      for (int i = 0; i < _keys.Length; i++) {
        if (_keys[i] != other._keys[i]) {
          return false;
        }
      }

      return true;
    }

    public override bool Equals(object? obj) {
      var other = obj as PropertySchema;
      return Equals(other);
    }

    public override int GetHashCode() {
      if (_cachedHash != -1) {
        return _cachedHash;
      }

      unchecked {
        var hash = 0;
        for (int i = 0; i < _keys.Length; i++) {
          // Multiplying by the position makes the hash depend on key order. For keys a, b the
          // result is hash(a)*0 ^ hash(b)*1, so the first key adds nothing.
          hash ^= _keys[i].GetHashCode() * i;
        }

        _cachedHash = hash;
        return _cachedHash;
      }
    }

    public static void FromDictionary(Dictionary<string, object> properties, out PropertySchema schema, out object?[] values) {
      // Materialize keys and values parallel arrays
      var keys = new string[properties.Count];
      values = new object[properties.Count];
      int ix = 0;
      // Keys and values share index ix, so values[i] belongs to keys[i], keeping the parallel
      // layout that TryGetValue relies on.
      foreach (var (key, o) in properties) {
        keys[ix] = key;
        values[ix] = o;
        ix++;
      }

      schema = new(keys);
    }
  }
}
