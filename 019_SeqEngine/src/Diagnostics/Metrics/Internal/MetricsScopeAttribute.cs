/*
 * Marks a class of instrument properties with the scope name that ScopeMeter requires to be
 * non-blank, plus a description.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

[AttributeUsage(AttributeTargets.Class)]
public class MetricsScopeAttribute : Attribute
{
    public string ScopeName { get; }
    public string Description { get; }

    public MetricsScopeAttribute(string scopeName, string description)
    {
        ScopeName = scopeName;
        Description = description;
    }
}
