using System;
using Flare.Events.Filters;

namespace Flare.Events.Indexes
{
    /// <summary>
    /// Connects the identify of an <see cref="IndexDefinition"/> to a <see cref="FilterPlanPredicate"/>.
    /// </summary>
    public struct IndexPredicate
    {
        /// <summary>
        /// The ID of the index this predicate is for.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// The compiled program which should be used to check whether an event is under the relevant index.
        /// </summary>
        public FilterPlanPredicate Predicate { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexPredicate"/> struct.
        /// </summary>
        public IndexPredicate(Guid id, FilterPlanPredicate predicate)
        {
            Id = id;
            Predicate = predicate;
        }
    }
}
