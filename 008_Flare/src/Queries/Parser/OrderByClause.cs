/*
 * Models the order by list. Each ordering pairs an expression value with an optional direction,
 * and the clause prints its orderings comma separated after "order by".
 */
using System;
using System.Linq;

namespace Flare.Queries.Parser
{
    internal class OrderByClause
    {
        public Ordering[] Orderings { get; }
        
        public OrderByClause(Ordering[] orderings)
        {
            if (orderings == null) throw new ArgumentNullException(nameof(orderings));
            Orderings = orderings;
        }

        public override string ToString()
        {
            return "order by " + string.Join(", ", Orderings.Select(o => o.ToString()));
        }
    }

    internal class Ordering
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
            string result = Value.ToString();
            // A null direction prints nothing. Any set direction other than Ascending prints "
            // desc", so "x" stays "x", while Ascending gives "x asc".
            if (Direction != null)
                result += Direction == OrderingDirection.Ascending ? " asc" : " desc";
            return result;
        }
    }
}
