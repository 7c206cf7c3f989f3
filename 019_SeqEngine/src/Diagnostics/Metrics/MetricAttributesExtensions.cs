/*
 * Renders attributes as text, e.g. {error.type=System.TimeoutException}, or as an empty string
 * when there are none.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public static class MetricAttributesExtensions
{
    public static string Format(this IMetricAttributes attributes)
    {
        var list = attributes.GetAttributes()
            .Select(a => a.Key + "=" + Convert.ToString(a.Value, System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
        return list.Count == 0 ? "" : $"{{{string.Join(", ", list)}}}";
    }
}
