namespace Seq.Engine.Diagnostics.Metrics;

// Minimal base for any stored metric value, identified by its descriptor.
public abstract class StoredMetricValue
{
    /// <summary>
    /// Subclasses carry the descriptor that names and types the value they hold.
    /// </summary>
    protected StoredMetricValue(MetricDescriptor descriptor)
    {
        Descriptor = descriptor;
    }

    public MetricDescriptor Descriptor { get; }
}
