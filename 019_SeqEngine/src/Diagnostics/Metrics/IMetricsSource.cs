/*
 * Supplies metric readings and derives one descriptor per metric name from them.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public interface IMetricsSource
{
    IEnumerable<Metric> ReadMetrics();

    void Refresh(Metric metric) { }

    IEnumerable<MetricDescriptor> DescribeMetrics()
    {
        return ReadMetrics().GroupBy(metric => metric.Name).Select(series =>
        {
            // Scope, kind, description and unit come from the first reading of each name, and
            // attribute keys are the sorted union across all its readings.
            var m = series.First();
            var attributeKeys = series.SelectMany(m => m.Attributes.GetAttributes().Select(a => a.Key))
                .Distinct().Order().ToList();
            return new MetricDescriptor(m.Scope, m.Name, m.Kind, m.Description, m.Unit, attributeKeys);
        });
    }
}
