using Flare.Expressions.Ast;
using System;

namespace Flare.Expressions.RangeConstraints
{
    // Represents a range constraint clause on the "Timestamp" property
    // that was derived from a Flare filter expression.
    internal class TimestampClause
    {
        // The original expression from which this range constraint clause originates.
        public FlareExpression Expression { get; }

        // Indicates whether this clause is an upper or lower bound on the "Timestamp" property.
        public bool IsLowerBound { get; }

        // Indicates whether this clause represents an inclusive or exclusive bound.
        public bool IsBoundInclusive { get; }

        // Only one of the following properties is set at any given time.

        // Indicates the constant timespan (+ or -) that the clause is relative to "Now".
        public TimeSpan? Offset { get; }

        // Indicates an absolute UTC time that the clause represents.
        public DateTime? Absolute { get; }

        public TimestampClause(FlareExpression expression, bool isLowerBound, bool isBoundInclusive, TimeSpan? offset, DateTime? absolute)
        {
            // Exactly one of offset and absolute must be set; both set or neither set is rejected,
            // so readers can branch on Offset.HasValue alone.
            if ((offset.HasValue && absolute.HasValue) || (!offset.HasValue && !absolute.HasValue))
            {
                throw new ArgumentException("Only one of offset or absolute must be specified.");
            }

            // The expression is stored as given; a null expression is not rejected here.
            Expression = expression;
            IsLowerBound = isLowerBound;
            IsBoundInclusive = isBoundInclusive;
            Offset = offset;
            Absolute = absolute;
        }
    }
}
