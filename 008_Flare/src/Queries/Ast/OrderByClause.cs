/*
 * Wraps the orderings of an order-by clause and rejects a null array. DumpFormat writes "order by
 * " followed by each ordering's dump text, comma-separated.
 */
using System;
using System.Linq;

namespace Flare.Queries.Ast
{
    public class OrderByClause
    {
        public Ordering[] Orderings { get; }

        public OrderByClause(Ordering[] orderings)
        {
            Orderings = orderings ?? throw new ArgumentNullException(nameof(orderings));
        }

        public string DumpFormat
            => "order by " + string.Join(", ", Orderings.Select(o => o.DumpFormat));
    }
}
