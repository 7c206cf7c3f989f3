/*
 * Deduplicates strings and property schemata across stored events so equal values share one
 * instance. A Bloom filter screens strings. The first time a string is seen, it is only recorded
 * in the filter and returned as is. A later sighting, or a false positive, stores it in the set,
 * and that stored instance is returned from then on. Schemata are deduplicated by PropertySchema
 * equality.
 */
using System.Collections.Immutable;
using Seq.MemoryEncoding;
using Seq.Storage.Util.Bloom;

namespace Seq.Storage.Structured
{
    public class StorageEventSharedAssets
    {
        private const int Capacity = 100000;
        private const int FilterSizeBytes = 10*1024*1024;

        private ImmutableHashSet<string> _strings = ImmutableHashSet<string>.Empty;
        private ImmutableHashSet<PropertySchema> _schemata = ImmutableHashSet<PropertySchema>.Empty;

        private readonly Bloom3Filter _seen = new Bloom3Filter(FilterSizeBytes);

        /// <summary>
        /// This only reports the state; Intern keeps adding strings past 100,000.
        /// </summary>
        public bool IsAtCapacity => _strings.Count > Capacity;

        public string Intern(string s, uint templateEventType = 0)
        {
            if (s == null)
                return null;

            // Strings for these two template event types skip interning entirely.
            if (templateEventType == 20907u ||
                templateEventType == 67145u)
            {
                return s;
            }

            string original;
            if (!_seen.MayContain(s))
            {
                _seen.Add(s);
                return s;
            }

            if (_strings.TryGetValue(s, out original))
                return original;

            _strings = _strings.Add(s);
            return s;
        }

        public PropertySchema Schema(PropertySchema schema)
        {
            if (schema == null) return null;
            PropertySchema previous;
            if (_schemata.TryGetValue(schema, out previous))
                return previous;

            _schemata = _schemata.Add(schema);
            return schema;
        }

        public override string ToString()
        {
            return $"Strings: {_strings.Count}, schemata: {_schemata.Count}, bloom: {_seen.FillRatio()}";
        }
    }
}
