/*
 * Pairs a filter expression with a numeric cost, and can also carry an operator name with its
 * operands' own costings, each wrapped the same way, whose order may be changed.
 */
namespace Seq.Storage.Filters.Costing
{
    using Seq.Storage.Filters.Expressions;

    class FilterExpressionCosting
    {
        public FilterExpression Expression { get; }

        public double Costing { get; }

        public string ReorderableOperator { get; }

        public FilterExpressionCosting[] ReorderableOperands { get; }

        /// <summary>
        /// Operator and operands default to null when the costing carries no reorderable structure.
        /// </summary>
        public FilterExpressionCosting(FilterExpression expression, double costing, string reorderableOperator = null, FilterExpressionCosting[] reorderableOperands = null)
        {
            Expression = expression;
            Costing = costing;
            ReorderableOperator = reorderableOperator;
            ReorderableOperands = reorderableOperands;
        }
    }
}
