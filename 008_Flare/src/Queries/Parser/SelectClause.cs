/*
 * Holds the non-null array of columns and prints "select" followed by each column's text, joined
 * with a comma and a space.
 */
using System;
using System.Linq;

namespace Flare.Queries.Parser
{
    internal class SelectClause
    {
        public Column[] Columns { get; }
        
        public SelectClause(Column[] columns)
        {
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            Columns = columns;
        }
        
        public override string ToString()
        {
            return "select " + string.Join(", ", Columns.Select(p => p.ToString()));
        }
    }
}
