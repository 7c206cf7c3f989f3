/*
 * Reads cgroup v2 resource statistics for the current process on Linux. The process's path in the
 * unified hierarchy comes from /proc/self/cgroup and is joined to the cgroup mount. Each
 * statistics file in that directory is then read on its own through ReadFile, so a missing or
 * unreadable file leaves only its own fields null.
 */
using System.Globalization;
using Seq.Util.Platform.Parsing;

namespace Seq.Util.Platform.Linux;

record struct PressureTotals(long? SomeMicroseconds, long? FullMicroseconds);

record CgroupStats(
    PressureTotals? Cpu,
    PressureTotals? Memory,
    PressureTotals? Io,
    long? CpuThrottledMicroseconds,
    long? MemoryCurrentBytes,
    long? MemoryMaxEvents,
    long? MemoryOomKills)
{
    public static CgroupStats? Read()
    {
        return !OperatingSystem.IsLinux() ? null : Read("/proc/self/cgroup", "/sys/fs/cgroup");
    }

    internal static CgroupStats? Read(string procSelfCgroupPath, string cgroupMountPath)
    {
        var relativePath = ReadFile(procSelfCgroupPath, ParseUnifiedHierarchyPath);
        if (relativePath == null)
            return null;

        // Path.Join keeps the leading slash of the relative path without treating it as rooted, so
        // "/sys/fs/cgroup" and "/app.slice" give "/sys/fs/cgroup/app.slice".
        var cgroupPath = Path.Join(cgroupMountPath, relativePath);
        if (!Directory.Exists(cgroupPath))
            return null;

        var cpuStat = ReadFile(Path.Join(cgroupPath, "cpu.stat"), ProcIntegerFieldParser.Parse);
        var memoryEvents = ReadFile(Path.Join(cgroupPath, "memory.events"), ProcIntegerFieldParser.Parse);
        var cpuPressure = ReadFile(Path.Join(cgroupPath, "cpu.pressure"), ParsePressure);
        var memoryPressure = ReadFile(Path.Join(cgroupPath, "memory.pressure"), ParsePressure);
        var ioPressure = ReadFile(Path.Join(cgroupPath, "io.pressure"), ParsePressure);
        var memoryCurrent = ReadFile(Path.Join(cgroupPath, "memory.current"), ParseInt64);

        return new CgroupStats(
            cpuPressure,
            memoryPressure,
            ioPressure,
            cpuStat?.GetNullable("throttled_usec"),
            memoryCurrent,
            memoryEvents?.GetNullable("max"),
            memoryEvents?.GetNullable("oom_kill")
        );
    }

    // /proc/self/cgroup format: "hierarchy-ID:controller:path" (v2 == only line is "0::/")
    static string? ParseUnifiedHierarchyPath(TextReader input)
    {
        while (input.ReadLine() is {} line)
        {
            // Only the v2 entry has hierarchy ID 0 and an empty controller list; the slice keeps
            // the leading slash, so "0::/app.slice" yields "/app.slice".
            if (line.StartsWith("0::/", StringComparison.Ordinal))
                return line["0::".Length..];
        }

        return null;
    }

    // https://docs.kernel.org/accounting/psi.html#psi
    static PressureTotals? ParsePressure(TextReader input)
    {
        long? some = null;
        long? full = null;

        while (input.ReadLine() is {} line)
        {
            var split = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines are skipped so split[0] below always exists.
            if (split.Length == 0)
                continue;

            // the averages appear _before_ total=
            long? totalMicros = null;
            // Given "some avg10=0.00 avg60=0.00 avg300=0.00 total=12345", totalMicros ends at
            // 12345; a total that fails to parse leaves it null.
            foreach (var elem in split)
            {
                if (elem.StartsWith("total=", StringComparison.Ordinal)
                    && long.TryParse(elem.AsSpan("total=".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var micros))
                {
                    totalMicros = micros;
                }
            }

            switch (split[0])
            {
                case "some": some = totalMicros; break;
                case "full": full = totalMicros; break;
            }
        }

        // Null when neither line carried a total, as for an empty file.
        return some is {} || full is {} ? new PressureTotals(some, full) : null;
    }

    static long? ParseInt64(TextReader input)
    {
        // Trim drops the trailing newline; NumberStyles.None rejects signs and non-digit text,
        // giving null.
        return long.TryParse(input.ReadToEnd().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    static T? ReadFile<T>(string path, Func<TextReader, T> parse)
    {
        try
        {
            using var input = File.OpenText(path);
            return parse(input);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become default, which is null for each result type used
            // here; other exceptions propagate.
            return default;
        }
    }
}
