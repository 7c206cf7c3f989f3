/*
 * Presents a schema and its parallel value array as a read-only dictionary. Lookups and key checks
 * go to PropertySchema's linear scans, and Values returns the array as it is.
 */
using System.Collections;
using System.Collections.Generic;

namespace Seq.MemoryEncoding
{
    public class SchematicProperties : IReadOnlyDictionary<string, object>
    {
        public const int DictionaryAccessTimePerformanceThreshold = 10;

        public static SchematicProperties Empty { get; } = new SchematicProperties(PropertySchema.Empty, new object[0]);

        readonly PropertySchema _schema;
        readonly object[] _values;

        public SchematicProperties(PropertySchema schema, object[] values)
        {
            _schema = schema;
            _values = values;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // For each key, GetValue scans the keys again, so enumerating n properties costs about
            // n²/2 comparisons.
            foreach (var key in _schema.Keys)
                yield return new KeyValuePair<string, object>(key, _schema.GetValue(_values, key));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count
        {
            // Counts values rather than keys. It matches the schema as long as the two arrays are
            // the same length.
            get { return _values.Length; }
        }

        public bool ContainsKey(string key)
        {
            return _schema.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return _schema.TryGetValue(_values, key, out value);
        }

        public object this[string key]
        {
            // Throws KeyNotFoundException when the key is absent; TryGetValue returns false
            // instead.
            get { return _schema.GetValue(_values, key); }
        }

        public IEnumerable<string> Keys
        {
            get { return _schema.Keys; }
        }

        public IEnumerable<object> Values
        {
            get { return _values; }
        }
    }
}
