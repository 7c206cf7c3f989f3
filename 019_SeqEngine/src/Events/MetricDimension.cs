/*
 * Names a metric dimension by its accessor string.
 */
namespace Seq.Engine.Events;

public class MetricDimension
{
    public MetricDimension(string accessor)
    {
        Accessor = accessor;
    }

    public string Accessor { get; }
}
