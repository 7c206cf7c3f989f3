/*
 * Describes one timestamp comparison found in a filter: the node it came from, its direction and
 * inclusiveness, and a bound that is either an offset from now or an absolute time. The range
 * extractor merges these into start and end bounds.
 */
namespace Seq.Storage.Filters.RangeConstraints
{
    using System;
    using Seq.Storage.Filters.Expressions;

    class TimestampClause
    {
        public TimestampClause(
            FilterExpression expression,
            bool isLowerBound,
            bool isBoundInclusive,
            TimeSpan? offset,
            DateTime? absolute)
        {
            // Exactly one kind of bound must be given; both or neither throws, so consumers can
            // trust the HasValue tests they filter on.
            if (offset.HasValue && absolute.HasValue || !offset.HasValue && !absolute.HasValue)
                throw new ArgumentException("Only one of offset or absolute must be specified.");

            Expression = expression;
            IsLowerBound = isLowerBound;
            IsBoundInclusive = isBoundInclusive;
            Offset = offset;
            Absolute = absolute;
        }

        public FilterExpression Expression { get; }

        public bool IsLowerBound { get; }

        public bool IsBoundInclusive { get; }

        public TimeSpan? Offset { get; }

        public DateTime? Absolute { get; }
    }
}
