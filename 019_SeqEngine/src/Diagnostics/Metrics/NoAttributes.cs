/*
 * Attribute set with no declared keys and no values, and Instance is its default value.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public readonly record struct NoAttributes : IDeclaredMetricAttributes
{
    public static IReadOnlyList<string> Keys { get; } = [];

    public static NoAttributes Instance => field;

    public IEnumerable<KeyValuePair<string, object>> GetAttributes() => [];
}
