/*
 * Declares one elapsed-time counter, in milliseconds, for each named server task, and lets the
 * scheduler find a task's counter from its display name. GetElapsedCounter turns the name into a
 * property name, finds that public static property by reflection and returns its value.
 * TaskRunTimer calls it once per timer and adds each successful run's duration to the counter. A
 * task whose name maps to no property still runs but records no metric, so adding a task needs a
 * property here whose name matches the conversion below.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Serilog;

namespace Seq.Server.Tasks;

[MetricsScope("Seq.Task", "Metrics produced by Seq's server tasks.")]
public static class TaskMetrics
{
    /// <summary>
    /// Static initializers run in textual order, so this meter exists before the property
    /// initializers below call CreateCounter on it.
    /// </summary>
    static readonly ScopeMeter _meter = new(typeof(TaskMetrics));

    public static Int64Counter? GetElapsedCounter(string taskName)
    {
        // The lookup uses the exact, case-sensitive name and searches only public static
        // properties, so a private or differently cased property is not found.
        PropertyInfo? property = typeof(TaskMetrics).GetProperty(TaskNameToPropertyName(taskName), BindingFlags.Static | BindingFlags.Public);
        // Covers both a missing property, where property is null, and a property whose value is
        // not an Int64Counter.
        if (property?.GetValue(null) is not Int64Counter counter)
        {
            Log.Information("Unable to find metric property for server task {ServerTaskName}", taskName);
            // Callers treat null as "don't record"; the failed lookup is logged at information
            // level rather than thrown.
            return null;
        }

        return counter;
    }

    /// <summary>
    /// Removes spaces, upper-cases the character after each space, then appends Elapsed. For
    /// example, Authentication Idle Session Cleanup becomes
    /// AuthenticationIdleSessionCleanupElapsed. The first character is left as given, so a name
    /// that starts in lower case gives a lower-case property name that matches none of the
    /// properties below.
    /// </summary>
    static string TaskNameToPropertyName(string taskName)
    {
        StringBuilder builder = new();
        for (int i = 0; i < taskName.Length; i++)
        {
            char ch = taskName[i];
            // Checks the previous character instead of tracking state, so the first character
            // never counts as following a space.
            bool followsSpace = i > 0 && taskName[i - 1] == ' ';
            if (followsSpace)
                builder.Append(char.ToUpperInvariant(ch));
            else if (ch != ' ')
                builder.Append(ch);
        }

        builder.Append("Elapsed");
        return builder.ToString();
    }

    /// <summary>
    /// Each property name and its counter name are the same string, and that string must equal the
    /// converted task name for the lookup to succeed.
    /// </summary>
    [Description("Time elapsed running the backup check task.")]
    [MetricUnit("ms")]
    public static Int64Counter BackupCheckElapsed { get; } = _meter.CreateCounter("BackupCheckElapsed");

    [Description("Time elapsed running the check host environment features task.")]
    [MetricUnit("ms")]
    public static Int64Counter CheckHostEnvironmentFeaturesElapsed { get; } = _meter.CreateCounter("CheckHostEnvironmentFeaturesElapsed");

    [Description("Time elapsed running the sample cluster node metrics task.")]
    [MetricUnit("ms")]
    public static Int64Counter SampleClusterNodeMetricsElapsed { get; } = _meter.CreateCounter("SampleClusterNodeMetricsElapsed");

    [Description("Time elapsed running the metrics log exporter task.")]
    [MetricUnit("ms")]
    public static Int64Counter MetricsLogExporterElapsed { get; } = _meter.CreateCounter("MetricsLogExporterElapsed");

    [Description("Time elapsed running the metrics OTLP exporter task.")]
    [MetricUnit("ms")]
    public static Int64Counter MetricsOTLPExporterElapsed { get; } = _meter.CreateCounter("MetricsOTLPExporterElapsed");

    [Description("Time elapsed running the dispatch system notifications task.")]
    [MetricUnit("ms")]
    public static Int64Counter DispatchSystemNotificationsElapsed { get; } = _meter.CreateCounter("DispatchSystemNotificationsElapsed");

    [Description("Time elapsed running the run garbage collection on native storage objects task.")]
    [MetricUnit("ms")]
    public static Int64Counter RunGarbageCollectionOnNativeStorageObjectsElapsed { get; } = _meter.CreateCounter("RunGarbageCollectionOnNativeStorageObjectsElapsed");

    [Description("Time elapsed running the check the status of the underlying storage engine task.")]
    [MetricUnit("ms")]
    public static Int64Counter CheckTheStatusOfTheUnderlyingStorageEngineElapsed { get; } = _meter.CreateCounter("CheckTheStatusOfTheUnderlyingStorageEngineElapsed");

    [Description("Time elapsed running the storage maintenance task.")]
    [MetricUnit("ms")]
    public static Int64Counter StorageMaintenanceElapsed { get; } = _meter.CreateCounter("StorageMaintenanceElapsed");

    [Description("Time elapsed running the free storage space monitor task.")]
    [MetricUnit("ms")]
    public static Int64Counter FreeStorageSpaceMonitorElapsed { get; } = _meter.CreateCounter("FreeStorageSpaceMonitorElapsed");

    [Description("Time elapsed running the automatic license renewal check task.")]
    [MetricUnit("ms")]
    public static Int64Counter AutomaticLicenseRenewalCheckElapsed { get; } = _meter.CreateCounter("AutomaticLicenseRenewalCheckElapsed");

    [Description("Time elapsed running the indexing task.")]
    [MetricUnit("ms")]
    public static Int64Counter IndexingElapsed { get; } = _meter.CreateCounter("IndexingElapsed");

    [Description("Time elapsed running the license status check task.")]
    [MetricUnit("ms")]
    public static Int64Counter LicenseStatusCheckElapsed { get; } = _meter.CreateCounter("LicenseStatusCheckElapsed");

    [Description("Time elapsed running the scan for quarantined files task.")]
    [MetricUnit("ms")]
    public static Int64Counter ScanForQuarantinedFilesElapsed { get; } = _meter.CreateCounter("ScanForQuarantinedFilesElapsed");

    [Description("Time elapsed running the app update availability check task.")]
    [MetricUnit("ms")]
    public static Int64Counter AppUpdateAvailabilityCheckElapsed { get; } = _meter.CreateCounter("AppUpdateAvailabilityCheckElapsed");

    [Description("Time elapsed running the Seq update availability check task.")]
    [MetricUnit("ms")]
    public static Int64Counter SeqUpdateAvailabilityCheckElapsed { get; } = _meter.CreateCounter("SeqUpdateAvailabilityCheckElapsed");

    [Description("Time elapsed running the authentication session cleanup task.")]
    [MetricUnit("ms")]
    public static Int64Counter AuthenticationSessionCleanupElapsed { get; } = _meter.CreateCounter("AuthenticationSessionCleanupElapsed");

    /// <summary>
    /// Matches the task named Authentication Idle Session Cleanup in RevokeExpiredSessionsTask's
    /// attribute.
    /// </summary>
    [Description("Time elapsed running the authentication idle session cleanup task.")]
    [MetricUnit("ms")]
    public static Int64Counter AuthenticationIdleSessionCleanupElapsed { get; } = _meter.CreateCounter("AuthenticationIdleSessionCleanupElapsed");

    [Description("Time elapsed running the junk file detector task.")]
    [MetricUnit("ms")]
    public static Int64Counter JunkFileDetectorElapsed { get; } = _meter.CreateCounter("JunkFileDetectorElapsed");
}
