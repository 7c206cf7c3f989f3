/*
 * Holds the select list's columns and rejects a null array. DumpFormat writes "select " followed
 * by each column's text, comma-separated.
 */
using System;
using System.Linq;

namespace Flare.Queries.Ast
{
    public class SelectClause
    {
        public Column[] Columns { get; }

        public SelectClause(Column[] columns)
        {
            Columns = columns ?? throw new ArgumentNullException(nameof(columns));
        }

        public string DumpFormat
            => "select " + string.Join(", ", Columns.Select(p => p.DumpFormat));
    }
}
