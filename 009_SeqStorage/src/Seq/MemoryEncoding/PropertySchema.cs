/*
 * Describes the ordered keys of a property set. Values live in a separate object array that is
 * indexed in step with the keys. Lookups scan the keys in order and return the value at the
 * matching index. Equality and hashing depend on key order, so the same keys in a different order
 * make a different schema. FromDictionary splits a dictionary into a schema and its matching value
 * array.
 */
using System;
using System.Collections.Generic;

namespace Seq.MemoryEncoding
{
    public class PropertySchema : IEquatable<PropertySchema>
    {
        public static PropertySchema Empty { get; } = new PropertySchema(new string[0]);

        readonly string[] _keys;

        /// <summary>
        /// -1 means not yet computed. A schema whose fingerprint really is -1 recomputes it on
        /// every call.
        /// </summary>
        int _cachedHash = -1;

        public PropertySchema(string[] keys)
        {
            _keys = keys;
        }

        public IEnumerable<string> Keys
        {
            get { return _keys; }
        }

        public object GetValue(object[] values, string key)
        {
            object value;
            if (!TryGetValue(values, key, out value))
                throw new KeyNotFoundException("The key was not found in the property set.");

            return value;
        }

        public bool ContainsKey(string key)
        {
            for (var i = 0; i < _keys.Length; ++i)
            {
                if (_keys[i] == key)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Linear scan with ordinal string equality. It returns the value at the first matching key
        /// index.
        /// </summary>
        public bool TryGetValue(object[] values, string key, out object value)
        {
            for (var i = 0; i < _keys.Length; ++i)
            {
                if (_keys[i] == key)
                {
                    value = values[i];
                    return true;
                }
            }

            value = null;
            return false;
        }

        public bool Equals(PropertySchema other)
        {
            // Length and hash are checked first so that most mismatches are rejected cheaply.
            // After that, keys are compared position by position.
            if (other == null || other._keys.Length != _keys.Length || other.GetHashCode() != GetHashCode())
                return false;

            for (var i = 0; i < _keys.Length; ++i)
            {
                if (_keys[i] != other._keys[i])
                    return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            var other = obj as PropertySchema;
            return Equals(other);
        }

        public override int GetHashCode()
        {
            if (_cachedHash != -1)
                return _cachedHash;

            var fingerprint = 0;

            // Each key hash is multiplied by its index, so the key at index 0 adds nothing. Keys
            // ["a","b"] give 0 ^ (hash("b") * 1).
            for (var i = 0; i < _keys.Length; ++i)
                fingerprint = fingerprint ^ (_keys[i].GetHashCode()*i);

            _cachedHash = fingerprint;
            return _cachedHash;
        }

        /// <summary>
        /// Keys and values come out in the dictionary's enumeration order, as parallel arrays of
        /// equal length.
        /// </summary>
        public static void FromDictionary(Dictionary<string, object> properties, out PropertySchema schema, out object[] values)
        {
            var keys = new string[properties.Count];
            values = new object[properties.Count];

            var index = 0;
            foreach (var kvp in properties)
            {
                keys[index] = kvp.Key;
                values[index] = kvp.Value;
                ++index;
            }

            schema = new PropertySchema(keys);
        }
    }
}
