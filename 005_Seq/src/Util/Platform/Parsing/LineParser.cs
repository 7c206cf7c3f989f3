using System.Collections.Generic;
using System.IO;
using Superpower;

namespace Seq.Util.Platform.Parsing;

static class LineParser
{
    /// <summary>
    /// Applies the parser to each line of a platform statistics file. Lines that fail to parse are
    /// skipped; when a name repeats, the later reading wins.
    /// </summary>
    public static Dictionary<string, long> Parse(TextReader input, TextParser<(string Name, long Reading)> parser)
    {
        var readings = new Dictionary<string, long>();

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            var result = parser.TryParse(line);
            if (result.HasValue)
                readings[result.Value.Name] = result.Value.Reading;
        }

        return readings;
    }
}
