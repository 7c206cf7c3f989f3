/*
 * Parses lines of the form label, colon, value. The label is everything before the first colon and
 * the value is everything after it, both trimmed, so "CPU(s):   8" gives ("CPU(s)", "8"). Lines
 * without a colon fail to parse and are skipped.
 */
using System.Collections.Generic;
using System.IO;
using Seq.Diagnostics.Reporters.Parsing;
using Superpower;
using Superpower.Parsers;

namespace Seq.Diagnostics.Reporters.Linux;

class ProcessorStatParser
{
    static TextParser<(string Name, string Value)> Description { get; } =
        from name in Span.WithoutAny(c => c == ':')
        from _ in Span.EqualTo(":")
        from a in Character.AnyChar.Many()
        select(Name: name.ToString().Trim(), Value: new string(a).Trim());

    static TextParser<(string Name, string Value)> Line { get; } =
        Description;

    public static Dictionary<string, string> Parse(TextReader input)
    {
        return LineParser.Parse(input, Line);
    }
}
