using Superpower;
using Superpower.Model;
using Superpower.Parsers;
using Seq.Util.Platform.Parsing;
using Token = Superpower.Parsers.Character;

namespace Seq.Util.Platform.Linux;

/// <summary>
/// Parse /proc/meminfo to obtain information about RAM usage, given operating within a cgroup.
/// </summary>
/// <remarks>
/// /proc/meminfo is a single "virtual" file in procfs containing the same information that the
/// Linux kernel uses internally to display consolidated information about the system's memory use.
///
/// As /proc/meminfo used to enumerate in /proc/cgroup is contextual in the virtual filesystem,
/// ensure that the container host is configured to respect CGroup boundaries for the /proc FUSE mount.
/// </remarks>
static class MemInfoParser
{
    /// <summary>
    /// Each entry is in bytes: "MemTotal: 2048 kB" yields 2097152.
    /// </summary>
    public static Dictionary<string, long> Parse(TextReader input) => LineParser.Parse(input, Line);

    // Line parser only cares about kB memory information
    static long ParseBytesFromKibiBytes(TextSpan number) => long.Parse(number.ToString())*1024;

    /// <summary>
    /// The "kB" suffix is optional, yet readings without it are still multiplied by 1024; text
    /// after the number other than " kB" fails the line.
    /// </summary>
    static TextParser<(string name, long reading)> Line { get; } =
        from name in Span.WithoutAny(c => c==':')
        from reading in Span.EqualTo(":")
            .IgnoreThen(Span.WhiteSpace)
            .IgnoreThen(Numerics.Integer)
        from kb in Span.WhiteSpace
            .IgnoreThen(Span.EqualTo("kB"))
            .OptionalOrDefault()
            .AtEnd()
        select (name.ToString(), ParseBytesFromKibiBytes(reading));
}
