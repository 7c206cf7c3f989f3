using System;
using System.Collections.Immutable;
using Flare.Util.Bloom;

namespace Flare.MemoryEncoding {
  /// <summary>
  /// Provides the ability to cache and reuse certain objects across event instance deserializations by storing them in a cache managed
  /// by this class.
  ///
  /// - Strings are pooled once they have been seen at least once before, as tracked by a bloom filter; strings that look like
  ///   timestamps, and strings belonging to certain templates, are never pooled.
  /// - There is a <see cref="PropertySchema"/> pool, so that documents with identical sets of keys share one schema.
  /// - Small non-negative integral decimals are preallocated and shared.
  /// </summary>
  public class SharedAssets {
    /// <summary>
    /// A soft limit: callers read IsAtCapacity; interning itself never refuses a string.
    /// </summary>
    private const int Capacity = 100000;
    private const int FilterSizeBytes = 10 * 1024 * 1024;

    /// <summary>
    /// With Min at 0, values 0 to 510 are preallocated; the array has 511 entries, not 512.
    /// </summary>
    private const int InternedIntegralDecimalMax = InternedIntegralDecimalMin + 511;
    private const int InternedIntegralDecimalMin = 0;

    private static readonly object[] InternedIntegralDecimals;

    // Cached integral decimals
    static SharedAssets() {
      InternedIntegralDecimals = new object[InternedIntegralDecimalMax];
      for (int i = 0; i < InternedIntegralDecimalMax; i++) {
        InternedIntegralDecimals[i] = (decimal) i;
      }
    }

    private ImmutableHashSet<string> _strings = ImmutableHashSet<string>.Empty;
    private ImmutableHashSet<PropertySchema> _schemata = ImmutableHashSet<PropertySchema>.Empty;
    /// <summary>
    /// The first sighting of a string only marks the bloom filter; the string is pooled from its
    /// second sighting onward.
    /// </summary>
    private readonly Bloom3Filter _seen = new(FilterSizeBytes);

    /// <summary>
    /// Returns whether the string pool holds more strings than its nominal capacity.
    /// </summary>
    public bool IsAtCapacity => _strings.Count > Capacity;

    public void ResetSingleThreaded() {
      _strings = ImmutableHashSet<string>.Empty;
      _schemata = ImmutableHashSet<PropertySchema>.Empty;
      _seen.ResetSingleThreaded();
    }

    public string? Intern(string s, uint templateEventType = 0u) {
      if (s is null) {
        return null;
      }

      // Strings that look like timestamps are unlikely to reoccur and are never interned
      if (s.Length > 18 && s.Length < 35 && s[0] == '2' && s[1] == '0') {
        return s;
      }
      // Strings in these templates are never interned
      if (templateEventType == 20907u
          || templateEventType == 67145u) {
        return s;
      }

      // Save cost of manipulating strings which are unlikely to reoccur and likely to occupy space in the pool
      if (!_seen.MayContain(s)) {
        _seen.Add(s);
        return s;
      }

      // The pooled instance is returned, so equal strings share one object.
      if (_strings.TryGetValue(s, out var interned)) {
        return interned;
      }

      // Immutable sets are swapped by reference; a concurrent Add in another thread may be lost,
      // but readers always see a consistent set.
      _strings = _strings.Add(s);
      return s;
    }

    public PropertySchema? Schema(PropertySchema schema) {
      if (schema is null) {
        return null;
      }

      // Equal schemas collapse to the first instance seen, so later documents share its key array.
      if (_schemata.TryGetValue(schema, out var interned)) {
        return interned;
      }

      _schemata = _schemata.Add(schema);
      return schema;
    }

    /// <summary>
    /// The number of <see cref="String"/>s currently retained.
    /// </summary>
    public int Strings => _strings.Count;
    /// <summary>
    /// The number of <see cref="PropertySchema"/> instances currently retained.
    /// </summary>
    public int Schemata => _schemata.Count;

    /// <summary>
    /// Fill ratio of the filter of seen strings.
    /// </summary>
    public double Filter => _seen.FillRatio();

    public override string ToString() => $"Strings: {_strings.Count}, schemata: {_schemata.Count}, bloom: {_seen.FillRatio()}";

    // Avoids allocating decimals for small non-negative integers
    public static object InternDecimal(long asLong) {
      // Values from 0 to 510 return a shared boxed decimal; others allocate a new one.
      if (asLong >= 0L && asLong < InternedIntegralDecimalMax) {
        return InternedIntegralDecimals[asLong];
      }

      return (decimal) asLong;
    }
  }
}
