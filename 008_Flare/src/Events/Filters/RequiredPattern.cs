using System;
using System.Collections.Generic;

namespace Flare.Events.Filters
{
    /// <summary>
    /// Equality and hashing use only the fragment. `None` has a null fragment;
    /// `ToCompleteExpression` throws for it and `ToString` gives an empty string.
    /// </summary>
    public struct RequiredPattern
    {
        /// <summary>
        /// A completely arbitrary string here because of the feasibility of a JSON document including multibyte characters
        /// in a property like `CoreName`, `MachineName`, `Reason`, etc.
        /// </summary>
        const string FallbackPassJsonEscapes = @"\\\\|";

        /// <summary>
        /// A fragment that is really just one or more JSON escape characters
        /// </summary>
        public string PatternFragment { get; }

        public string ToCompleteExpression()
        {
            if (this.PatternFragment == null)
                throw new InvalidOperationException($"`{nameof(ToCompleteExpression)}` cannot be called on a `null` pattern.");

            // The fixed prefix is always put in front of the fragment.
            return FallbackPassJsonEscapes + this.PatternFragment;
        }

        public static RequiredPattern None = default;

        public RequiredPattern(string patternFragment)
        {
            this.PatternFragment = patternFragment;
        }

        public override bool Equals(object obj)
            => obj is RequiredPattern bar && this.PatternFragment == bar.PatternFragment;

        /// <summary>
        /// A null fragment hashes to 0, which stays consistent with `Equals` for `None`.
        /// </summary>
        public override int GetHashCode()
            => EqualityComparer<string>.Default.GetHashCode(PatternFragment);

        public override string ToString()
            => this.PatternFragment == null ? string.Empty : this.ToCompleteExpression();
    }
}
