/*
 * Reads the text to its end and applies the parser to each line on its own. Lines the parser
 * rejects are skipped, and when a key repeats, the later line's value replaces the earlier one.
 */
using Superpower;

namespace Seq.Server.Features.Diagnostics.Parsing;

static class LineParser
{
    public static Dictionary<string, string> Parse(TextReader input, TextParser<(string Key, string Value)> parser)
    {
        var result = new Dictionary<string, string>();
            
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            var parsed = parser.TryParse(line);
            if (parsed.HasValue)
            {
                var (key, value) = parsed.Value;
                result[key] = value;
            }
        }
            
        return result;
    }
}
