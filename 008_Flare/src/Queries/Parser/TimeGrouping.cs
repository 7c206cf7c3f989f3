using System;
using Flare.Events.Filters.Expressions;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;
using Superpower.Tokenizers;

namespace Flare.Queries.Parser {
    /// <summary>
    /// Bound times.
    /// </summary>
    internal class TimeGrouping : Grouping {
        /// <summary>
        /// Interval value.
        /// </summary>
        public TimeValue Interval { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeGrouping"/> class.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="interval"/> is <see langword="null"/>.</exception>
        public TimeGrouping(TimeValue interval) {
            // The null check runs at construction so ToString and later bucketing never meet a
            // missing interval.
            Interval = interval ?? throw new ArgumentNullException(nameof(interval));
        }

        /// <summary>
        /// Puts together a human-readable string.
        /// </summary>
        public override string ToString() => $"time({Interval})";
    }
}
