using System;
using System.Collections.Generic;

namespace Flare.Events.MemoryEncoding {
    using System.Collections.Immutable;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Util.Murmur;

    /// <summary>
    /// Describes the ordered set of property keys used for key access on property containers.
    /// </summary>
    public class PropertySchema : IEquatable<PropertySchema>
    {
        /// <summary>
        /// Key order matters: values arrays are read by the same index, and equality compares keys
        /// position by position.
        /// </summary>
        private readonly string[] _keys;
        /// <summary>
        /// A value of -1 means the hash is not yet computed. A real hash of -1 is simply recomputed
        /// on each call.
        /// </summary>
        private int _cachedHash = -1;

        /// <summary>
        /// Define a new schema over the specified set of keys.
        /// </summary>
        public PropertySchema(string[] keys)
        {
            this._keys = keys;
        }

        /// <summary>
        /// Gets the keys in this collection in the order they're defined in.
        /// </summary>
        public IEnumerable<string> Keys => _keys;

        /// <summary>
        /// Gets the value for a given key given a message of values from this schema.
        /// </summary>
        public object? GetValue(object?[] values, string key)
        {
            // A missing key throws here; a key that is present with a null value returns null.
            if (!TryGetValue(values, key, out object? value))
            {
                throw new KeyNotFoundException("The key was not found in the property set.");
            }
            
            return value;
        }
        
        /// <summary>
        /// Discovers if a given key is defined in the current schema.
        /// </summary>
        public bool ContainsKey(string key)
        {
            // A linear scan is used because schemas stay small; Serializer switches to a
            // dictionary at ten keys.
            for (int i = 0; i < _keys.Length; ++i)
            {
                if (_keys[i] == key)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to retrieve the value for a given key from a given message of values from this schema.
        /// </summary>
        public bool TryGetValue(object?[] values, string key, out object? value)
        {
            for (int i = 0; i < _keys.Length; ++i)
            {
                if (_keys[i] == key)
                {
                    // The values array must line up with the keys by index; a shorter array throws
                    // IndexOutOfRangeException.
                    value = values[i];
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Computes deep equality with another schema.
        /// </summary>
        public bool Equals(PropertySchema? other)
        {
            // Comparing the cached hashes first rejects most unequal schemas before the key-by-key
            // loop.
            if (other == null || other._keys.Length != _keys.Length || other.GetHashCode() != GetHashCode())
            {
                return false;
            }

            for (int i = 0; i < _keys.Length; ++i)
            {
                if (_keys[i] != other._keys[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Computes deep equality with another object.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as PropertySchema);
        }

        /// <summary>
        /// Computes a suitable hash code based on the key set.
        /// </summary>
        public override int GetHashCode()
        {
            if (_cachedHash != -1)
            {
                return _cachedHash;
            }

            int hash = 0;
            for (int i = 0; i < _keys.Length; ++i)
            {
                // The key at index 0 is multiplied by zero, so the first key never affects the
                // hash. Only later keys do, weighted by their position.
                hash ^= _keys[i].GetHashCode() * i;
            }

            _cachedHash = hash;
            return _cachedHash;
        }

        /// <summary>
        /// Builds a schema from the provided dictionary.
        /// </summary>
        public static void FromDictionary(Dictionary<string, object?> properties, out PropertySchema schema, out object?[] values)
        {
            // Keys and values come from the same enumeration, so their indices line up.
            string[] schemaKeys = new string[properties.Count];
            values = new object?[properties.Count];
            int i = 0;

            foreach (var kvp in properties)
            {
                schemaKeys[i] = kvp.Key;
                values[i] = kvp.Value;
                ++i;
            }

            schema = new PropertySchema(schemaKeys);
        }

        /// <summary>
        /// The empty property schema.
        /// </summary>
        public static PropertySchema Empty { get; } = new PropertySchema(new string[0]);
    }
}
