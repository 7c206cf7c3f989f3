/*
 * Exposes native storage metrics from the event store's sys_metrics table as Metric objects.
 * ReadMetrics takes a snapshot of the cached name-to-metric map under the lock, then first tries
 * updating existing values in place. Only if a row's name is missing from that map does it
 * re-query all columns under the lock and build a new map. The new map reuses existing Metric
 * objects, creates ones for new names, and drops names no longer returned. Names are lowercased by
 * the query, so lookups match regardless of the stored case.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Engine.Events.Metrics;

public class NativeStorageMetricsSource : IMetricsSource
{
    const string ScopeName = "Seq.Storage.Native";

    readonly IEventStore _eventStore;
    readonly Lock _sync;
    /// <summary>
    /// Replaced wholesale, never mutated after publication, so readers holding an older snapshot
    /// are unaffected by a rebuild.
    /// </summary>
    IReadOnlyDictionary<string, Metric> _metrics;

    public NativeStorageMetricsSource(IEventStore eventStore)
    {
        _eventStore = eventStore;
        _sync = new();
        _metrics = new Dictionary<string, Metric>();
    }

    public IEnumerable<Metric> ReadMetrics()
    {
        IReadOnlyDictionary<string, Metric> metrics;

        using (_sync.EnterScope())
        {
            metrics = _metrics;
        }

        var nameChanged = false;

        // First try a low-allocation path of just updating values without altering the structure of the lookup
        foreach (var (name, value) in QueryMetricValues())
        {
            // The fast path stops at the first unknown name; values already set remain and are set
            // again by the rebuild.
            if (!metrics.TryGetValue(name, out var metric))
            {
                nameChanged = true;
                break;
            }

            ((StoredInt64MetricValue)metric.Value).Set(value);
        }

        if (nameChanged)
        {
            using (_sync.EnterScope())
            {
                var d = new Dictionary<string, Metric>();

                // Second try a path that allocates but reuses existing metrics
                foreach (var (name, value, kind, description) in QueryMetrics())
                {
                    // Reads the current map rather than the earlier snapshot, so metrics created
                    // by a concurrent rebuild are reused.
                    if (!_metrics.TryGetValue(name, out var metric))
                    {
                        metric = new Metric(ScopeName, name, ToMetricKind(kind), description, new StoredInt64MetricValue(value), unit: "");
                    }
                    else
                    {
                        ((StoredInt64MetricValue)metric.Value).Set(value);
                    }

                    d.Add(name, metric);
                }

                metrics = _metrics = d;
            }
        };

        // Whichever path ran, the values reflect this call's query.
        return metrics.Values;
    }

    IEnumerable<(string Name, long Value)> QueryMetricValues()
    {
        // One buffer is shared across rows, so each row's columns are read before the next is
        // fetched.
        var columnBuffer = new object?[2];

        foreach (var queryRow in _eventStore.Query("select tolower(name), value from sys_metrics", columnBuffer))
        {
            // Rows whose value is not a decimal, or lies outside the long range, are skipped
            // rather than converted.
            if (queryRow.ColumnValues[1] is decimal value && value is >= long.MinValue and <= long.MaxValue)
            {
                yield return ((string)queryRow.ColumnValues[0]!, Convert.ToInt64(value));
            }
        }
    }

    IEnumerable<(string Name, long Value, string? Kind, string? Description)> QueryMetrics()
    {
        var columnBuffer = new object?[4];

        foreach (var queryRow in _eventStore.Query("select tolower(name), value, kind, description from sys_metrics", columnBuffer))
        {
            if (queryRow.ColumnValues[1] is decimal value && value is >= long.MinValue and <= long.MaxValue)
            {
                yield return ((string)queryRow.ColumnValues[0]!, Convert.ToInt64(value), (string?)queryRow.ColumnValues[2], (string?)queryRow.ColumnValues[3]);
            }
        }
    }

    /// <summary>
    /// Maps the storage kind text onto MetricKind; any other value, including null, throws.
    /// </summary>
    static MetricKind ToMetricKind(string? flareMetricKind)
    {
        return flareMetricKind switch
        {
            "counter" => MetricKind.Counter,
            "point" => MetricKind.Point,
            "max" => MetricKind.Max,
            "gauge" => MetricKind.Gauge,
            _ => throw new UnreachableException($"Unknown native storage metric kind `{flareMetricKind}`.")
        };
    }
}
