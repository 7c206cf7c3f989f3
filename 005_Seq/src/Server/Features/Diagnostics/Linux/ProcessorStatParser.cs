/*
 * Turns lscpu output into a dictionary with one entry per line that contains a colon; lines
 * without one fail to parse and are skipped.
 */
using Seq.Server.Features.Diagnostics.Parsing;
using Superpower;
using Superpower.Parsers;

namespace Seq.Server.Features.Diagnostics.Linux;

class ProcessorStatParser
{
    public static Dictionary<string, string> Parse(TextReader input)
    {
        return LineParser.Parse(input, Line);
    }

    static readonly TextParser<(string Key, string Value)> Description =
        from name in Span.WithoutAny(c => c == ':')
        from a in Span.EqualTo(":")
        from value in Character.AnyChar.Many()
        select (Key: name.ToString().Trim(), Value: new string(value).Trim());

    static readonly TextParser<(string Key, string Value)> Line = Description;
}
