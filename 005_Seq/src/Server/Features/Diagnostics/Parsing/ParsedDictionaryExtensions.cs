/*
 * Looks up a key and returns the type's default, null for strings, when the key is absent.
 */
namespace Seq.Server.Features.Diagnostics.Parsing;

static class ParsedDictionaryExtensions
{
    public static TValue? GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        return dictionary.TryGetValue(key, out var value) ? value : default;
    }
}
