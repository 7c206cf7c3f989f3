/*
 * Looks up a key and returns its value, or the default of TValue when the key is absent, rather
 * than throwing.
 */
using System.Collections.Generic;

namespace Seq.Diagnostics.Reporters.Parsing;

static class ParsedDictionaryExtensions
{
    public static TValue? GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        if (dictionary.TryGetValue(key, out var value))
        {
            return value;
        }

        return default;
    }
}
