/*
 * Holds the group by list as an array of abstract groupings and prints "group by" followed by each
 * grouping's text, comma separated. A null array is rejected.
 */
using System;
using System.Linq;

namespace Flare.Queries.Parser
{
    internal class GroupByClause
    {
        public Grouping[] Groupings { get; }

        public GroupByClause(Grouping[] groupings)
        {
            if (groupings == null) throw new ArgumentNullException(nameof(groupings));
            Groupings = groupings;
        }

        public override string ToString()
        {
            return "group by " + string.Join(", ", Groupings.Select(g => g.ToString()));
        }
    }

    internal abstract class Grouping
    {
        protected Grouping() { }
    }
}
