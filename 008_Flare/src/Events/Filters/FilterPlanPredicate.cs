using System;

namespace Flare.Events.Filters
{
    /// <summary>
    /// A declarative representation of an optimized version of a `FilterExpression` for a single
    /// event only (no accommodation for prefetch, reflection, or procural evaluation) with an
    /// important bit of reification specific to the problem domain: an event can be known ahead
    /// of time to not be matched by a certain <see cref="UnaryHashedEqualityIndex"/>.
    /// </summary>
    public class FilterPlanPredicate
    {
        /// <summary>
        /// The compiled expression and the pattern array are required. The exact id is optional.
        /// </summary>
        public FilterPlanPredicate(
            Compilation.CompiledFilterExpression compiled,
            Guid? equivalentExactId,
            RequiredPattern[] requiredPatterns
        )
        {
            this.CompiledExpression = compiled ?? throw new ArgumentNullException(nameof(compiled));
            this.EquivalentExactId = equivalentExactId;
            this.RequiredPatterns = requiredPatterns ?? throw new ArgumentNullException(nameof(requiredPatterns));
        }

        public Compilation.CompiledFilterExpression CompiledExpression { get; }
        public Guid? EquivalentExactId { get; }
        /// <summary>
        /// An array of fragments that may appear in the source JSON.  These are extracted
        /// and applied in patterns depending on the index.
        /// <para/>
        /// The plan's `Expression` is equivalent to `RequiredPatterns` combined with
        /// `CompiledExpression`.
        /// </summary>
        public RequiredPattern[] RequiredPatterns { get; }

        public bool Includes(StructuredEvent evt)
        {
            var wasTrue = this.CompiledExpression.Invoke(evt);
            // The compiled result may be null, `Undefined` or a non-boolean. Only a boxed `true`
            // counts as a match.
            return true.Equals(wasTrue); // This returns false if value is, e.g., "null" (undefined)
        }

        public bool IsExactIdMatch(out Guid equivalentExactId)
        {
            // The out value is only meaningful when this returns true.
            equivalentExactId = this.EquivalentExactId.HasValue ? this.EquivalentExactId.GetValueOrDefault() : Guid.Empty;
            return this.EquivalentExactId != null;
        }
    }
}
