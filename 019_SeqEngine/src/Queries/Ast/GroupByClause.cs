/*
 * The group-by clause: a required array of groupings, printed after `group by` and separated by
 * commas.
 */
using System;
using System.Linq;

namespace Seq.Engine.Queries.Ast;

public class GroupByClause
{
    public GroupByClause(Grouping[] groupings)
    {
        Groupings = groupings ?? throw new ArgumentNullException(nameof(groupings));
    }

    public string DumpFormat => "group by " + string.Join(", ", Groupings.Select(g => g.DumpFormat));

    public Grouping[] Groupings { get; }
}
