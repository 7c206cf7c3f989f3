/*
 * Holds the non-null predicate of a having clause and prints it after the keyword "having", using
 * the predicate's own text form.
 */
using System;
using Flare.Events.Filters.Expressions;

namespace Flare.Queries.Parser
{
    internal class HavingClause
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
