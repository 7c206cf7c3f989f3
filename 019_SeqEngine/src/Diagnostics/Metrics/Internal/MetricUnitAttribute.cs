/*
 * Tags properties with a unit string, stored as given and read back through Unit.
 */
using System;

namespace Seq.Engine.Diagnostics.Metrics.Internal;

[AttributeUsage(AttributeTargets.Property)]
public class MetricUnitAttribute : Attribute
{
    public string Unit { get; }

    public MetricUnitAttribute(string unit)
    {
        Unit = unit;
    }
}
