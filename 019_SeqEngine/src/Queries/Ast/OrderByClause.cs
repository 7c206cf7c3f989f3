/*
 * The order-by clause: a required array of orderings, printed after `order by` and separated by
 * commas.
 */
using System;
using System.Linq;

namespace Seq.Engine.Queries.Ast;

public class OrderByClause
{
    public OrderByClause(Ordering[] orderings)
    {
        Orderings = orderings ?? throw new ArgumentNullException(nameof(orderings));
    }

    public string DumpFormat => "order by " + string.Join(", ", Orderings.Select(o => o.DumpFormat));

    public Ordering[] Orderings { get; }
}
