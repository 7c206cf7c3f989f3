/*
 * Wraps a non-null filter expression as a select-column value; its text form is the expression's
 * own text.
 */
using System;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Parser
{
    class ExpressionValue
    {
        public ExpressionValue(FilterExpression expression)
        {
            if (expression == null) throw new ArgumentNullException("expression");

            Expression = expression;
        }

        public FilterExpression Expression { get; }

        public override string ToString()
        {
            return Expression.ToString();
        }
    }
}
