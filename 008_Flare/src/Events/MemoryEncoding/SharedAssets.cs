using System.Collections.Immutable;
using Flare.Util.Bloom;

namespace Flare.Events.MemoryEncoding
{
    /// <summary>
    /// Provides a single store of interned values used to de-duplicate objects in the heap.
    /// </summary>
    public class SharedAssets
    {
        /// <summary>
        /// Once more than this many strings are interned, IsAtCapacity is true; the caller decides
        /// when to reset.
        /// </summary>
        private const int Capacity = 100_000;
        private const int FilterSizeBytes = 10 * 1024 * 1024; // 10M estimated filter size
        private ImmutableHashSet<string> _strings = ImmutableHashSet<string>.Empty;
        private ImmutableHashSet<PropertySchema> _schemata = ImmutableHashSet<PropertySchema>.Empty;
        /// <summary>
        /// The filter records strings seen once. Only a string seen a second time (or a false
        /// positive) enters the intern set, which keeps one-off values out.
        /// </summary>
        private readonly Bloom3Filter _seen = new Bloom3Filter(FilterSizeBytes);

        /// <summary>
        /// Constant-time decimal fields 0 to 510 (inclusive) by their integral value. Prevents a boxing allocation.
        /// </summary>
        private const int InternedIntegralDecimalMax = 511;
        private static readonly object[] InternedIntegralDecimals;

        static SharedAssets()
        {
            // Boxes 0 to 510 are built once here and used by InternDecimal.
            InternedIntegralDecimals = new object[InternedIntegralDecimalMax];
            for (int i = 0; i < InternedIntegralDecimalMax; ++i)
            {
                InternedIntegralDecimals[i] = (decimal) i;
            }
        }

        /// <summary>
        /// Determine whether this storage is at capacity.
        /// </summary>
        public bool IsAtCapacity => _strings.Count > Capacity;

        /// <summary>
        /// Clears the deduplicated string storage.
        /// </summary>
        public void ResetSingleThreaded()
        {
            _strings = ImmutableHashSet<string>.Empty;
            _schemata = ImmutableHashSet<PropertySchema>.Empty;
            _seen.ResetSingleThreaded();
        }

        /// <summary>
        /// Interns a given string.
        /// </summary>
        public string Intern(string s, uint templateEventType = 0U)
        {
            if (s == null)
            {
                return null;
            }

            // Strings of 19 to 34 characters starting with "20" skip interning; such values are
            // taken to be unique and not worth storing.
            if (s.Length > 18 && s.Length < 35 && s[0] == '2' && s[1] == '0')
            {
                return s;
            }

            // These two event types always skip interning.
            if (templateEventType == 20907U || templateEventType == 67145U)
            {
                return s;
            }

            if (!_seen.MayContain(s))
            {
                // The first sighting is only recorded, and the caller's own instance is returned.
                _seen.Add(s);
                return s;
            }

            if (_strings.TryGetValue(s, out string found))
            {
                return found;
            }

            // Fields are swapped in with no locking. Callers running concurrently can lose adds,
            // but each returned string still equals its input.
            _strings = _strings.Add(s);
            return s;
        }

        /// <summary>
        /// Interns a given property schema.
        /// </summary>
        public PropertySchema Schema(PropertySchema schema)
        {
            if (schema == null)
            {
                return null;
            }
            
            // Matching uses PropertySchema deep equality, so equal key lists share one instance.
            if (_schemata.TryGetValue(schema, out PropertySchema found))
            {
                return found;
            }

            _schemata = _schemata.Add(schema);
            return schema;
        }

        /// <summary>
        /// Gets the count of strings interned.
        /// </summary>
        public int Strings => _strings.Count;

        /// <summary>
        /// Gets the count of schemata interned.
        /// </summary>
        public int Schemata => _schemata.Count;

        /// <summary>
        /// Gets the estimated fill ratio of the current check filter.
        /// </summary>
        public double Filter => _seen.FillRatio();
        
        /// <inheritdoc />
        public override string ToString()
        {
            return "Strings: " + _strings.Count + ", schemata: " + _schemata.Count + ", bloom: " + _seen.FillRatio();
        }

        /// <summary>
        /// Returns a boxed decimal for the given integer, reusing a shared instance for small non-negative values.
        /// </summary>
        public static object InternDecimal(long asLong)
        {
            // Values from 0 to 510 return a cached box; anything outside that range is boxed
            // fresh.
            if (asLong >= 0 && asLong < InternedIntegralDecimalMax)
            {
                return InternedIntegralDecimals[asLong];
            }
            else
            {
                return (decimal) asLong;
            }
        }
    }
}
