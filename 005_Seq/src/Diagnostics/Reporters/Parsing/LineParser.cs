/*
 * Builds a dictionary from text by applying a name/value parser to each line. Lines that fail to
 * parse are skipped, a repeated name keeps its last value, and empty input gives an empty
 * dictionary.
 */
using System.Collections.Generic;
using System.IO;
using Superpower;

namespace Seq.Diagnostics.Reporters.Parsing;

static class LineParser
{
    public static Dictionary<string, string> Parse(TextReader input, TextParser<(string Name, string Value)> parser)
    {
        var values = new Dictionary<string, string>();

        string? line;

        while ((line = input.ReadLine()) != null)
        {
            var result = parser.TryParse(line);
            if (result.HasValue)
            {
                var (name, value) = result.Value;
                values[name] = value;
            }
        }

        return values;
    }
}
