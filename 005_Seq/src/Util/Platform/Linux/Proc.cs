namespace Seq.Util.Platform.Linux;

/// <summary>
/// Linux-only; no platform check happens here.
/// </summary>
static class Proc
{
    /// <summary>
    /// Parses /proc/meminfo on Linux; see <see cref="MemInfoParser.Parse" />.
    /// </summary>
    public static bool TryGetMemInfo(out Dictionary<string, long> information)
    {
        // A missing or unreadable /proc/meminfo throws instead of returning false, so true is the
        // only result ever returned.
        using var input = File.OpenText("/proc/meminfo");
        information = MemInfoParser.Parse(input);

        return true;
    }
}
