/*
 * Describes the ordered key set of a property bag, with values held separately in an object array
 * at matching indexes. Lookups scan the keys linearly and read the value at the same position.
 * Equality and hashing depend on key order, so schemas with the same keys in a different order are
 * unequal. Equal schemas can therefore be deduplicated and shared across many value arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Seq.Schemata
{
    public class PropertySchema : IEquatable<PropertySchema>
    {
        readonly string[] _keys;
        /// <summary>
        /// -1 means the hash has not been computed; a hash that really equals -1 is simply
        /// recomputed on each call.
        /// </summary>
        private int _cachedHash = -1;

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
            for (var i = 0; i < _keys.Length; i++)
            {
                if (_keys[i] == key)
                    return true;
            }

            return false;
        }

        public bool TryGetValue(object[] values, string key, out object value)
        {
            for (var i = 0; i < _keys.Length; i++)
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
            // Unequal cached hashes give a quick rejection before the per-key comparison.
            if (other == null || other._keys.Length != _keys.Length || other.GetHashCode() != GetHashCode())
                return false;

            for (var i = 0; i < _keys.Length; i++)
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

            var code = 0;
            for (var i = 0; i < _keys.Length; i++)
            {
                // The key at index 0 is multiplied by zero and never affects the hash; e.g.
                // ["a","b"] hashes to hash("b")*1. Equals still compares every key.
                code ^= _keys[i].GetHashCode() * i;
            }

            _cachedHash = code;

            return _cachedHash;
        }

        /// <summary>
        /// Keys and values come out in the dictionary's enumeration order, so values[i] belongs to
        /// keys[i].
        /// </summary>
        public static void FromDictionary(Dictionary<string, object> properties, out PropertySchema schema, out object[] values)
        {
            var keys = new string[properties.Count];
            values = new object[properties.Count];

            var i = 0;
            foreach (var kvp in properties)
            {
                keys[i] = kvp.Key;
                values[i] = kvp.Value;
                i++;
            }

            schema = new PropertySchema(keys);
        }
    }
}
