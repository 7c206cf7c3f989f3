/*
 * How a metric dimension filter applies: include, exclude, or has.
 */
namespace Seq.Data.Metrics;

public enum DimensionFilterOperator
{
    Include,
    Exclude,
    Has
}
