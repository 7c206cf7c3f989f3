/*
 * Holds the name of an aggregation, set once at construction and exposed through AggregationName.
 */
using System.Diagnostics.CodeAnalysis;

namespace Seq.Engine.Queries.Planner;

using System.Diagnostics.CodeAnalysis;

class AggregateOperator
{
    public string AggregationName { get; }

    public AggregateOperator(string aggregationName)
    {
        AggregationName = aggregationName;
    }
}
