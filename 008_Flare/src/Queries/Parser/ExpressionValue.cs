/*
 * Wraps a non-null filter expression as the value shared by columns, groupings and orderings. Its
 * text form is the expression's own ToString.
 */
using System;
using Flare.Events.Filters.Expressions;

namespace Flare.Queries.Parser
{
    internal class ExpressionValue
    {
        public FilterExpression Expression { get; }

        public ExpressionValue(FilterExpression expression)
        {
            if (expression == null) throw new ArgumentNullException(nameof(expression));
            Expression = expression;
        }

        public override string ToString()
        {
            return Expression.ToString();
        }
    }
}
