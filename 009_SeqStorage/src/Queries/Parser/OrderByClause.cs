/*
 * Holds an order by clause's orderings, rejecting a null array, and renders them comma-separated
 * after the keyword.
 */
using System;
using System.Linq;

namespace Seq.Storage.Queries.Parser
{
    class OrderByClause
    {
        public Ordering[] Orderings { get; }

        public OrderByClause(Ordering[] orderings)
        {
            if (orderings == null) throw new ArgumentNullException(nameof(orderings));
            Orderings = orderings;
        }

        public override string ToString()
        {
            // An empty array yields order by with a trailing space.
            return "order by " + string.Join(", ", Orderings.Select(o => o.ToString()));
        }
    }
}
