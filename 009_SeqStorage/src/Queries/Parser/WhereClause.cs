/*
 * Holds the required filter predicate of a where clause; its text is "where " followed by the
 * predicate's text.
 */
using System;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Parser
{
    class WhereClause
    {
        public WhereClause(FilterExpression predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");

            Predicate = predicate;
        }

        public FilterExpression Predicate { get; }

        public override string ToString()
        {
            return "where " + Predicate;
        }
    }
}
