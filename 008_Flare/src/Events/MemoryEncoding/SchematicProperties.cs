using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Events.MemoryEncoding
{
    /// <summary>
    /// Bundles a property schema with a value set that matches that schema's key set.
    /// </summary>
    public class SchematicProperties : IReadOnlyDictionary<string, object?>
    {
        /// <summary>
        /// Property count from which a dictionary is used instead of schematic properties.
        /// </summary>
        public const int DictionaryAccessTimePerformanceThreshold = 10;

        private readonly PropertySchema _schema;
        private readonly object?[] _values;

        /// <summary>
        /// Initializes a new instance of the <see cref="SchematicProperties"/> class.
        /// </summary>
        public SchematicProperties(PropertySchema schema, object?[] values)
        {
            // Neither array is copied. Values must stay the same length as the schema's keys and
            // in its order.
            _schema = schema;
            _values = values;
        }

        /// <summary>
        /// Enumerates all the property values in this bag.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            foreach (string k in _schema.Keys)
            {
                // Each value is looked up by key again, so enumeration costs O(n²) comparisons;
                // this is small below the dictionary threshold.
                yield return new KeyValuePair<string, object?>(k, _schema.GetValue(_values, k));
            }
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Gets the number of properties in this bag.
        /// </summary>
        public int Count => _values.Length;

        /// <summary>
        /// Discovers if a given key is in this schema.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return _schema.ContainsKey(key);
        }

        /// <summary>
        /// Attempts to retrieve a value identified by key.
        /// </summary>
        public bool TryGetValue(string key, out object? value)
        {
            return _schema.TryGetValue(_values, key, out value);
        }

        /// <summary>
        /// Gets the value by key from the set.
        /// </summary>
        /// <exception cref="KeyNotFoundException">Key is not in the set.</exception>
        public object? this[string key] => _schema.GetValue(_values, key);

        /// <summary>
        /// Gets the ordered set of key names.
        /// </summary>
        public IEnumerable<string> Keys => _schema.Keys;

        /// <summary>
        /// Gets the ordered set of values.
        /// </summary>
        public IEnumerable<object?> Values => _values;

        /// <summary>
        /// Gets an empty set of properties.
        /// </summary>
        public static SchematicProperties Empty { get; } = new SchematicProperties(PropertySchema.Empty, new object[0]);
    }
}
