/*
 * Holds a metric's accessor, name, kind, unit, description and group key as values fixed at
 * construction.
 */
namespace Seq.Engine.Events;

public class MetricDefinition
{
    public MetricDefinition(string accessor, string name, string kind, string unit, string description, object?[] groupKey)
    {
        Accessor = accessor;
        Name = name;
        Kind = kind;
        Unit = unit;
        Description = description;
        GroupKey = groupKey;
    }

    public string Accessor { get; }
    public string Name { get; }
    public string Kind { get; }
    public string Unit { get; }
    public string Description { get; }
    public object?[] GroupKey { get; }
}
