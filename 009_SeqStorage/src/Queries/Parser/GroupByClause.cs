using System;
using System.Linq;

namespace Seq.Storage.Queries.Parser
{
    /// <summary>
    /// A query <c>group by</c> clause.
    /// </summary>
    class GroupByClause
    {
        /// <summary>
        /// Get the groupings.
        /// </summary>
        public Grouping[] Groupings { get; }

        /// <summary>
        /// Construct a <see cref="GroupByClause"/> with the specified
        /// groupings.
        /// </summary>
        /// <param name="groupings">The groupings.</param>
        public GroupByClause(Grouping[] groupings)
        {
            // An empty array is allowed and prints as "group by " with nothing after it.
            if (groupings == null) throw new ArgumentNullException(nameof(groupings));
            Groupings = groupings;
        }

        /// <summary>
        /// A textual representation of the clause.
        /// </summary>
        public override string ToString()
        {
            // Groupings are joined with ", ", so two groupings a and b print as "group by a, b".
            return "group by " + string.Join(", ", Groupings.Select(g => g.ToString()));
        }
    }
}
