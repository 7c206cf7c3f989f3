/*
 * Formats English text: adds a plural "s" unless the quantity is exactly 1, and joins names into a
 * list with a comma before the final "and".
 */
using System.Collections.Generic;
using System.Linq;

namespace Seq.Administration.Util;

public static class Humanize
{
    public static string Plural(string singular, int quantity)
    {
        return quantity == 1 ? singular : singular + "s";
    }

    public static string List(IReadOnlyList<string> items)
    {
        switch (items.Count)
        {
            case 0:
                return "";
            case 1:
                return items[0];
            case 2:
                return items[0] + " and " + items[1];
            default:
                // Three or more items get the serial comma, so ["a","b","c"] gives "a, b, and c".
                return string.Join(", ", items.Take(items.Count - 1)) + ", and " + items[items.Count - 1];
        }
    }
}
