/*
 * Parses macOS vm_stat output into a map from each reading's name to its number. A shared line
 * parser splits the lines and applies Line to each one.
 */
using Superpower;
using Superpower.Model;
using Superpower.Parsers;
using System;
using System.Collections.Generic;
using System.IO;

namespace Seq.Util.Platform.MacOS;

class VmStatParser
{
    public static Dictionary<string, long> Parse(TextReader input)
    {
        return Seq.Util.Platform.Parsing.LineParser.Parse(input, Line);
    }

    static TextParser<(string Name, long Value)> PageSize { get; } =
        from pageSize in Span.EqualToIgnoreCase("Mach Virtual Memory Statistics: (page size of ").IgnoreThen(Numerics.Integer)
        from bytes in Span.WhiteSpace.IgnoreThen(Span.EqualTo("bytes)"))
        select ("Page size", long.Parse(pageSize.ToString()));

    /// <summary>
    /// Everything before the first colon is the name, so names may contain spaces.
    /// </summary>
    static TextParser<(string Name, long Value)> Reading { get; } =
        from name in Span.WithoutAny(c => c == ':')
        from number in Span.EqualTo(":")
            .IgnoreThen(Span.WhiteSpace)
            .IgnoreThen(Numerics.Integer)
        select (name.ToString(), long.Parse(number.ToString()));

    static TextParser<(string Name, long Value)> Line { get; } =
        PageSize.Or(Reading);
}
