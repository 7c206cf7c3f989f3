/*
 * Stateless English phrasing helpers for messages: pluralizing nouns, joining items into a list,
 * splitting camel-case identifiers into lowercase words, and choosing is or are by count.
 */
using System;
using System.Linq;
using System.Text;

namespace Seq.Server.Util
{
    static class Language
    {
        public static string Pluralize(string singular, int count = 2)
        {
            // Only a count of exactly one keeps the singular; zero, negative counts and the
            // default of 2 all pluralize.
            if (count == 1)
                return singular;
            // The ey test must come before the y test so that key becomes keys, while category
            // becomes categories.
            if (singular.EndsWith("ey")) return singular + "s";
            if (singular.EndsWith("ch")) return singular + "es";
            if (singular.EndsWith("y")) return singular.Substring(0, singular.Length - 1) + "ies";
            return singular + "s";
        }

        public static string List(string[] items)
        {
            if (!items.Any()) throw new ArgumentException("To create a linguistic list, at least one item must be specified.");
            if (items.Length == 1) return items.Single();
            // For the items a, b and c this gives "a, b and c", with no comma before "and".
            var prefix = string.Join(", ", items.Take(items.Length - 1));
            return prefix + " and " + items.Last();
        }

        public static string WordsFromCamelCase(string camelOrPascalCase)
        {
            if (camelOrPascalCase == null)
                throw new ArgumentNullException(nameof(camelOrPascalCase));

            var sb = new StringBuilder();
            for (var i = 0; i < camelOrPascalCase.Length; ++i)
            {
                var ch = camelOrPascalCase[i];
                if (char.IsUpper(ch) && i != 0)
                    sb.Append(' ');

                sb.Append(char.ToLowerInvariant(ch));
            }

            return sb.ToString();
        }

        public static string Be(int count)
        {
            return count == 1 ? "is" : "are";
        }
    }
}
