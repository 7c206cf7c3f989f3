/*
 * Holds a query's filter predicate, which cannot be null, and prints it as "where" followed by the
 * predicate's text.
 */
using System;
using Flare.Expressions.Ast;

namespace Flare.Queries.Ast
{
    public class WhereClause
    {
        public FlareExpression Predicate { get; }

        public WhereClause(FlareExpression predicate)
        {
            Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        public string DumpFormat => "where " + Predicate.DumpFormat;
    }
}
