/*
 * Wraps the groupings of a group-by clause and rejects a null array. DumpFormat writes "group by "
 * followed by each grouping's dump text, comma-separated.
 */
using System;
using System.Linq;

namespace Flare.Queries.Ast
{
    public class GroupByClause
    {
        public Grouping[] Groupings { get; }

        public GroupByClause(Grouping[] groupings)
        {
            Groupings = groupings ?? throw new ArgumentNullException(nameof(groupings));
        }

        public string DumpFormat
            => "group by " + string.Join(", ", Groupings.Select(g => g.DumpFormat));
    }
}
