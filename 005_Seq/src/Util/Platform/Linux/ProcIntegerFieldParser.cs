/*
 * Turns kernel lines holding a name and an integer into a dictionary through LineParser, with Line
 * describing one line.
 */
using Seq.Util.Platform.Parsing;
using Superpower;
using Superpower.Parsers;
using Token = Superpower.Parsers.Character;

namespace Seq.Util.Platform.Linux;

/// <summary>
/// Parse kernel files in /proc containing key-value pairs into number readings.
/// </summary>
public static class ProcIntegerFieldParser
{
    public static Dictionary<string, long> Parse(TextReader input) => LineParser.Parse(input, Line);

    /// <summary>
    /// The number must end the line, so "throttled_usec 1500" gives ("throttled_usec", 1500).
    /// </summary>
    static TextParser<(string name, long reading)> Line { get; } =
        from name in Span.NonWhiteSpace
        from reading in Span.WhiteSpace
            .IgnoreThen(Numerics.Integer)
            .OptionalOrDefault()
            .AtEnd()
        select (name.ToString(), long.Parse(reading.ToString()));
}
