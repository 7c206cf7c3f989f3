/*
 * Parses /proc/meminfo text into a dictionary of readings keyed by name, with LineParser applying
 * the Line grammar to each input line.
 */
using Seq.Util.Platform.Parsing;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Seq.Util.Platform.Linux
{
    // Parses the contents of /proc/meminfo, as per
    // https://man7.org/linux/man-pages/man5/proc.5.html.
    public class MemoryStatParser
    {
        /// <summary>
        /// The name is the leading non-whitespace run. The reading is whitespace followed by an
        /// integer, and it must reach the end of the input.
        /// </summary>
        static TextParser<(string Name, long Reading)> Line { get; } =
            from name in Span.NonWhiteSpace
            from reading in Span.WhiteSpace
                .IgnoreThen(Numerics.Integer)
                .OptionalOrDefault()
                .AtEnd()
            select (name.ToString(), long.Parse(reading.ToString()));

        public static Dictionary<string, long> Parse(TextReader input)
        {
            return LineParser.Parse(input, Line);
        }
    }
}
