/*
 * Holds the non-null filter predicate of a having clause and renders it as the keyword having
 * followed by the predicate's text.
 */
using Seq.Storage.Filters.Expressions;
using System;

namespace Seq.Storage.Queries.Parser
{
    class HavingClause
    {
        public FilterExpression Predicate { get; }

        public HavingClause(FilterExpression predicate)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            Predicate = predicate;
        }

        public override string ToString()
        {
            return "having " + Predicate;
        }
    }
}
