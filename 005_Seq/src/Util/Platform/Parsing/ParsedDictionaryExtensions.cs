using System.Collections.Generic;

namespace Seq.Util.Platform.Parsing;

static class ParsedDictionaryExtensions
{
    /// <summary>
    /// Null where a reading is missing.
    /// </summary>
    public static TValue? GetNullable<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        where TValue : struct
    {
        return dictionary.TryGetValue(key, out var value) ? value : null;
    }
}
