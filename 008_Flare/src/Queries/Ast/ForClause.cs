/*
 * Holds the options of a for clause; DumpFormat joins each option's DebugFormat with commas, e.g.
 * "for refresh, serial".
 */
using System;
using System.Linq;

namespace Flare.Queries.Ast
{
    public class ForClause
    {
        public ForOption[] Options { get; }

        public ForClause(ForOption[] options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public string DumpFormat
            => "for " + string.Join(", ", Options.Select(o => o.DebugFormat));
    }
}
