/*
 * Builds dictionaries from sequences: one tolerates repeated keys, and the other copies key-value
 * pairs as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seq.Util.Collections;

static class EnumerableExtensions
{
    public static Dictionary<TKey, TValue> ToDictionaryDistinct<T, TKey, TValue>(
        this IEnumerable<T> enumerable,
        Func<T, TKey> keySelector,
        Func<T, TValue> valueSelector)
        where TKey : notnull
    {
        var dict = new Dictionary<TKey, TValue>();

        foreach (var element in enumerable)
        {
            // Indexer assignment lets a later duplicate key overwrite an earlier one, so
            // [(a,1),(a,2)] gives {a:2}; a null key still throws.
            dict[keySelector(element)] = valueSelector(element);
        }

        return dict;
    }

    public static Dictionary<TKey, TValue> Copy<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> dictionary)
        where TKey : notnull
    {
        if (dictionary == null)
            throw new ArgumentNullException(nameof(dictionary));

        // Unlike ToDictionaryDistinct, a duplicate key here throws.
        return dictionary.ToDictionary(kv => kv.Key, kv => kv.Value);
    }
}
