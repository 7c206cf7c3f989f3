/*
 * The select clause: a required array of columns, printed after `select` and separated by commas.
 */
using System;
using System.Linq;

namespace Seq.Engine.Queries.Ast;

public class SelectClause
{
    public SelectClause(Column[] columns)
    {
        Columns = columns ?? throw new ArgumentNullException(nameof(columns));
    }

    public string DumpFormat => "select " + string.Join(", ", Columns.Select(p => p.DumpFormat));

    public Column[] Columns { get; }
}
