/*
 * Writes every metric from all registered sources into the diagnostic report, one data section per
 * metric scope. Metrics are flattened across sources, grouped by Scope and written in scope key
 * order. Within a group, rows are sorted by metric name, then by formatted attributes.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Diagnostics.Reports;
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Diagnostics.Metrics;

class AggregatedMetricsReporter : IDiagnosticReporter
{
    readonly IEnumerable<IMetricsSource> _sources;

    public AggregatedMetricsReporter(IEnumerable<IMetricsSource> sources)
    {
        _sources = sources;
    }

    public void Report(DiagnosticReport report)
    {
        var groups = from metric in _sources.SelectMany(source => source.ReadMetrics()) group metric by metric.Scope into g orderby g.Key select g;

        foreach (var group in groups)
        {
            using var section = report.BeginDataSection("Metrics (" + group.Key + ")");

            var sortedMetrics = from metric in @group select (metric, attributes: metric.Attributes.Format());

            foreach (var (metric, attributes) in sortedMetrics.OrderBy(m => m.metric.Name).ThenBy(m => m.attributes))
            {
                // A metric whose attributes format to an empty string is keyed by its name alone;
                // otherwise a space and the attributes follow the name.
                var key = attributes == ""
                    ? metric.Name
                    : metric.Name + " " + attributes;

                section.WriteData(key, metric.Value, metric.Unit);
            }
        }
    }
}
