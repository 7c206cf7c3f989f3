/*
 * Builds short English fragments for messages, choosing noun and verb forms from a count and
 * turning identifiers or item arrays into readable phrases.
 */
using System;
using System.Linq;
using System.Text;

namespace Seq.Engine.Util;

public static class Language
{
    public static string Pluralize(string singular, int count = 2)
    {
        // Every count other than 1, including 0 and negatives, takes the plural form.
        if (count == 1)
            return singular;

        // The "ey" check runs before the 'y' check so "key" becomes "keys", while "property" still
        // becomes "properties".
        if (singular.EndsWith("ey", StringComparison.Ordinal))
            return $"{singular}s";

        if (singular.EndsWith("ch", StringComparison.Ordinal))
            return $"{singular}es";

        if (singular.EndsWith('y'))
            return $"{singular[..^1]}ies";
                    
        return $"{singular}s";        
    }
    
    public static string List(string[] items)
    {
        if (!items.Any())
            throw new ArgumentException("To create a linguistic list, at least one item must be specified."); 
        
        if (items.Length == 1)
            return items.Single();

        // For ["a", "b", "c"] this gives "a, b and c", with no comma before "and".
        return string.Join(", ",  items.Take(items.Length - 1)) + " and " + items.Last();
    }
    
    /// <summary>
    /// Example: converts NumberOfAreals to "number of areals".
    /// </summary>
    public static string WordsFromCamelCase(string camelOrPascalCase)
    {
        if (camelOrPascalCase == null) throw new ArgumentNullException(nameof(camelOrPascalCase));

        var builder = new StringBuilder();

        for (var i = 0; i < camelOrPascalCase.Length; i++)
        {
            var c = camelOrPascalCase[i];
            
            // A space goes before every uppercase letter except the first, so runs of capitals
            // split per letter: "HTTPCode" becomes "h t t p code".
            if (char.IsUpper(c) && i != 0)
                builder.Append(' ');
            
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
    
    public static string Is(int count) => count == 1 ? "is" : "are";
    public static string Was(int count) => count == 1 ? "was" : "were"; 
    
    public static string Has(int count) => count == 1 ? "has" : "have";
}
