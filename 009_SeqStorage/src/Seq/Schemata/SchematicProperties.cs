/*
 * Exposes a schema plus a value array as a read-only dictionary without building one. Every lookup
 * goes to the schema, which finds the key's index and reads the value at that position.
 */
using System.Collections;
using System.Collections.Generic;

namespace Seq.Schemata
{
    public class SchematicProperties : IReadOnlyDictionary<string, object>
    {
        private readonly PropertySchema _schema;
        private readonly object[] _values;

        public SchematicProperties(PropertySchema schema, object[] values)
        {
            _schema = schema;
            _values = values;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Each key is looked up again by a linear scan, so enumerating n keys costs about n
            // squared comparisons.
            foreach (var k in _schema.Keys)
            {
                yield return new KeyValuePair<string, object>(k, _schema.GetValue(_values, k));
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Assumes the value array has one entry for each schema key.
        /// </summary>
        public int Count => _values.Length;

        public bool ContainsKey(string key)
        {
            return _schema.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return _schema.TryGetValue(_values, key, out value);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a missing key, unlike TryGetValue.
        /// </summary>
        public object this[string key] => _schema.GetValue(_values, key);

        public IEnumerable<string> Keys => _schema.Keys;

        public IEnumerable<object> Values => _values;
    }
}
