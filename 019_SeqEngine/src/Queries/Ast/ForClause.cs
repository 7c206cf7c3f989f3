/*
 * A for clause holding query options. DumpFormat joins their formats with commas and prints just
 * `for ` when the array is empty.
 */
using System;
using System.Linq;

namespace Seq.Engine.Queries.Ast;

public class ForClause
{
    public ForClause(ForOption[] options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public string DumpFormat => "for " + string.Join(", ", Options.Select(o => o.DumpFormat));

    public ForOption[] Options { get; }
}
