/*
 * Holds the required predicate of a having clause and dumps it as "having " followed by the
 * predicate's own dump text.
 */
using Flare.Expressions.Ast;
using System;

namespace Flare.Queries.Ast
{
    public class HavingClause
    {
        public FlareExpression Predicate { get; }

        public HavingClause(FlareExpression predicate)
        {
            Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        public string DumpFormat
            => "having " + Predicate.DumpFormat;
    }
}
