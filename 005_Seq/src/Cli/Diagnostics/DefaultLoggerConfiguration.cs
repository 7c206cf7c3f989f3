using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Seq.Config;

namespace Seq.Cli.Diagnostics;

/// <summary>
/// Where the server's own log, metrics and storage-engine log files are written: rolling files
/// named by a path format such as <c>Logs/seq-.txt</c>, which gains the day's date (and a
/// sequence number when a file rolls within a day) before its extension.
/// </summary>
static class DefaultLoggerConfiguration
{
    public static string DefaultInternalLogPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Seq", "Logs");

    public static string GetRollingLogFilePathFormat(string? internalLogPath, string? instanceName)
    {
        return Path.Combine(internalLogPath ?? DefaultInternalLogPath, FilePrefix("seq", instanceName) + "-.txt");
    }

    public static Regex GetRollingLogFileRegex(string? internalLogPath, string? instanceName)
    {
        return GetRollingFileRegex(GetRollingLogFilePathFormat(internalLogPath, instanceName));
    }

    public static string GetRollingMetricsFilePathFormat(string? internalLogPath, string? instanceName)
    {
        return Path.Combine(internalLogPath ?? DefaultInternalLogPath, FilePrefix("metrics", instanceName) + "-.txt");
    }

    public static string GetFlareLogFilePath(string? internalLogPath, string? instanceName)
    {
        return Path.Combine(internalLogPath ?? DefaultInternalLogPath, FilePrefix("flare", instanceName) + ".txt");
    }

    /// <summary>
    /// Matches the file names that a rolling path format produces, e.g. <c>seq-20261213.txt</c>
    /// and <c>seq-20261213_001.txt</c> for <c>seq-.txt</c>.
    /// </summary>
    public static Regex GetRollingFileRegex(string pathFormat)
    {
        var name = Path.GetFileNameWithoutExtension(pathFormat);
        var extension = Path.GetExtension(pathFormat);
        return new Regex("^" + Regex.Escape(name) + @"\d{8}(_\d{3})?" + Regex.Escape(extension) + "$");
    }

    public static IEnumerable<(string Key, object Value)> GetOtlpResourceAttributes(SeqConfig config, string? instanceName)
    {
        yield return ("service.name", "seq");
        yield return ("service.version", Program.Version);
        if (!string.IsNullOrEmpty(instanceName))
            yield return ("service.instance.id", instanceName);
        if (config.Cluster.NodeName != null)
            yield return ("host.name", config.Cluster.NodeName);
    }

    static string FilePrefix(string kind, string? instanceName)
    {
        return string.IsNullOrEmpty(instanceName) ? kind : $"{kind}-{instanceName}";
    }
}
