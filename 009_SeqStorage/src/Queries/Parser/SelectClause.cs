/*
 * Select list of columns, written as "select " followed by each column's text joined with ", ",
 * e.g. "select a, b as c"; an empty array gives "select ".
 */
using System;
using System.Linq;

namespace Seq.Storage.Queries.Parser
{
    class SelectClause
    {
        public SelectClause(Column[] columns)
        {
            if (columns == null) throw new ArgumentNullException("columns");

            Columns = columns;
        }

        public Column[] Columns { get; }

        public override string ToString()
        {
            return "select " + string.Join(", ", Columns.Select(p => p.ToString()));
        }
    }
}
