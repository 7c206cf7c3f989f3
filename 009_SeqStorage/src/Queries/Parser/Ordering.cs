/*
 * Pairs one order by expression with an optional direction and renders the expression's text,
 * adding asc or desc only when a direction is set.
 */
using System;

namespace Seq.Storage.Queries.Parser
{
    class Ordering
    {
        public ExpressionValue Value { get; }
        public OrderingDirection? Direction { get; }

        public Ordering(ExpressionValue value, OrderingDirection? direction)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            Value = value;
            Direction = direction;
        }

        public override string ToString()
        {
            var result = Value.ToString();
            // Any non-null direction other than Ascending renders as desc.
            if (Direction != null)
                result += (Direction == OrderingDirection.Ascending ? " asc" : " desc");
            return result;
        }
    }
}
