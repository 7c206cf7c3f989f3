namespace Seq.Engine.Diagnostics.Metrics;

public static class MetricSeries
{
    public const int DefaultLimit = 1000;
}
