/*
 * Immutable record of one aggregate call: its position, aggregation name, value expression and
 * extra arguments, stored without null checks.
 */
using System;
using Flare.Expressions.Ast;

namespace Flare.Queries.Planner
{
    internal class AggregateOperator
    {
        public AggregateOperator(
            int index,
            string aggregationName,
            FlareExpression valueParameter,
            object[] additionalParameters)
        {
            Index = index;
            AggregationName = aggregationName;
            ValueParameter = valueParameter;
            // The caller's array reference is kept, so later changes to its elements show through
            // AdditionalParameters.
            AdditionalParameters = additionalParameters;
        }

        public int Index { get; }
        public string AggregationName { get; }
        public FlareExpression ValueParameter { get; }
        public object[] AdditionalParameters { get; }
    }
}
