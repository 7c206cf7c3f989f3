using System;
using Flare.Events.Filters.Expressions;

namespace Flare.Queries.Parser
{
    /// <summary>
    /// The topmost expression of the query. May be defaulted.
    /// </summary>
    internal class WhereClause
    {
        /// <summary>
        /// The predicate being tested.
        /// </summary>
        public FilterExpression Predicate { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WhereClause"/> class.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="predicate"/> is <see langword="null"/>.</exception>
        public WhereClause(FilterExpression predicate)
        {
            // A where clause always holds a predicate, so ToString and compilation can use it
            // without a null check.
            Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        /// <summary>
        /// Formats a human-readable string.
        /// </summary>
        public override string ToString() => $"where {Predicate}";
    }
}
