/*
 * Holds one sort key for a plan: a compiled expression, which may not be null, and whether results
 * are ordered by it descending rather than ascending.
 */
using System;
using Seq.Storage.Filters.Compilation;

namespace Seq.Storage.Queries.Planner
{
    class OrderingInstruction
    {
        public CompiledPureExpression ValueExpression { get; }
        public bool IsDescending { get; }

        public OrderingInstruction(CompiledPureExpression valueExpression, bool isDescending)
        {
            if (valueExpression == null) throw new ArgumentNullException(nameof(valueExpression));
            ValueExpression = valueExpression;
            IsDescending = isDescending;
        }
    }

}
