/*
 * Finds comparisons that bound the built-in Timestamp property, collecting them only through a
 * chain of two-operand And calls, so every clause found is one that a matching event must satisfy;
 * anything under Or, Not or another call yields no clause. The other side of a comparison must be
 * a time relative to now, meaning Now() or Now() plus or minus a duration, or an absolute time
 * given as a tick count or as a DateTime call over a string. Each match becomes one
 * TimestampClause carrying the comparison node, its direction, its inclusiveness and exactly one
 * of offset or absolute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.RangeConstraints
{
    internal class TimestampClause
    {
        /// <summary>
        /// The whole comparison node, kept so the range extractor can replace it in the filter.
        /// </summary>
        public FilterExpression Expression { get; }
        public bool IsLowerBound { get; }
        public bool IsBoundInclusive { get; }
        public TimeSpan? Offset { get; }
        public DateTime? Absolute { get; }

        /// <summary>
        /// Rejects both or neither of offset and absolute being set, so callers can test HasValue
        /// on one of them to know the clause kind.
        /// </summary>
        public TimestampClause(
            FilterExpression expression,
            bool isLowerBound,
            bool isBoundInclusive,
            TimeSpan? offset,
            DateTime? absolute)
        {
            if ( offset != null && absolute != null || offset == null && absolute == null )
            {
                throw new ArgumentException("Only one of offset or absolute must be specified.");
            }

            this.Expression = expression;
            this.IsLowerBound = isLowerBound;
            this.IsBoundInclusive = isBoundInclusive;
            this.Offset = offset;
            this.Absolute = absolute;
        }
    }

    internal class TimestampClauseExtractor : FilterExpressionTransformer<TimestampClause[]>
    {
        /// <summary>
        /// Shared empty result returned for every node that yields no clause.
        /// </summary>
        private static readonly TimestampClause[] NoClauses = new TimestampClause[0];
        
        /// <summary>
        /// Built with FilterLanguage.OperatorComparer so lookups follow the same operator-name
        /// rules as IsSameOperator.
        /// </summary>
        private static readonly HashSet<string> RangeComparisonOperators = new HashSet<string>(FilterLanguage.OperatorComparer)
        {
            "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual"
        };
        
        public static TimestampClause[] Extract(FilterExpression expression)
        {
            var check = new TimestampClauseExtractor();
            return check.Transform(expression);
        }

        protected override TimestampClause[] Transform(FilterCallExpression lx)
        {
            if ( lx.Operands.Length == 2 )
            {
                if ( FilterLanguage.IsSameOperator("And", lx.OperatorName) )
                {
                    // Clauses from both sides of an And are concatenated, so nested Ands such as
                    // And(And(a, b), c) yield clauses from all three.
                    return this.Transform(lx.Operands[0]).Concat(this.Transform(lx.Operands[1])).ToArray();
                }
                else if ( IsRangeComparison(lx.OperatorName) )
                {
                    // Only the OrEqual forms are inclusive; GreaterThan and LessThan give
                    // exclusive bounds.
                    var isInclusive = FilterLanguage.IsSameOperator("GreaterThanOrEqual", lx.OperatorName) || FilterLanguage.IsSameOperator("LessThanOrEqual", lx.OperatorName);
                    if ( IsTimestamp(lx.Operands[0]) )
                    {
                        // With Timestamp on the left, the Greater operators give a lower bound:
                        // Timestamp >= Now() - 1h is an inclusive lower bound at offset -1h.
                        var isLower = FilterLanguage.IsSameOperator("GreaterThanOrEqual", lx.OperatorName) || FilterLanguage.IsSameOperator("GreaterThan", lx.OperatorName);
                        // A relative time is tried before an absolute one; if neither matches, the
                        // comparison falls through to no clause.
                        if ( TimestampClauseExtractor.ExtractRelativeTimeExpression(lx.Operands[1], out var relative) )
                        {
                            return new[]{ new TimestampClause(lx, isLower, isInclusive, relative, null) };
                        }
                        else if ( TimestampClauseExtractor.ExtractAbsoluteTimeExpression(lx.Operands[1], out var absolute) )
                        {
                            return new[]{ new TimestampClause(lx, isLower, isInclusive, null, absolute) };
                        }
                    }
                    else if ( IsTimestamp(lx.Operands[1]) )
                    {
                        // With Timestamp on the right, the sense flips: Now() - 1h < Timestamp is
                        // an exclusive lower bound at -1h, and the Less operators are the lower
                        // bounds here.
                        var isLower = FilterLanguage.IsSameOperator("LessThanOrEqual", lx.OperatorName) || FilterLanguage.IsSameOperator("LessThan", lx.OperatorName);
                        if ( TimestampClauseExtractor.ExtractRelativeTimeExpression(lx.Operands[0], out var relative) )
                        {
                            return new[]{ new TimestampClause(lx, isLower, isInclusive, relative, null) };
                        }
                        else if ( TimestampClauseExtractor.ExtractAbsoluteTimeExpression(lx.Operands[0], out var absolute) )
                        {
                            return new[]{ new TimestampClause(lx, isLower, isInclusive, null, absolute) };
                        }
                    }
                }

            }

            return NoClauses;
        }

        private static bool IsRangeComparison(string operatorName)
        {
            return RangeComparisonOperators.Contains(operatorName);
        }

        private static bool IsTimestamp(FilterExpression expression)
        {
            // Requires a built-in property whose name equals Timestamp exactly under ordinal
            // string comparison, so a user property of the same name does not match.
            return expression is FilterPropertyExpression p && p.IsBuiltIn && p.PropertyName == "Timestamp";
        }

        private static bool ExtractAbsoluteTimeExpression(FilterExpression expression, out DateTime absolute)
        {
            // A decimal constant is read as UTC ticks, with any fraction dropped by the cast, and
            // is accepted only when it lies within the DateTime tick range.
            if ( expression is FilterConstantExpression cx && cx.ConstantValue is decimal ticks && (long)ticks >= DateTime.MinValue.Ticks && (long)ticks <= DateTime.MaxValue.Ticks )
            {
                absolute = new DateTime((long)ticks, DateTimeKind.Utc);
                return true;
            } else if ( expression is FilterCallExpression cux && FilterLanguage.IsSameOperator(nameof(DateTime), cux.OperatorName) && cux.Operands.Length == 1 ) 
            {
                // The string or text is parsed with the invariant culture; a time without a zone
                // is taken as UTC and one with an offset is converted to UTC. Text is accepted
                // only with exact or case-insensitive matching.
                if ( cux.Operands[0] is FilterConstantExpression qx && qx.ConstantValue is string quotedDate )
                {
                    return DateTime.TryParse(quotedDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out absolute);
                } else if ( cux.Operands[0] is FilterTextExpression tx &&  ( tx.Matching == FilterTextMatching.Exact || tx.Matching == FilterTextMatching.Insensitive ) ) 
                {
                    return DateTime.TryParse(tx.Text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out absolute);
                }
            }

            // On failure the out value is only a placeholder, since the callers shown test the
            // return value first.
            absolute = DateTime.MinValue;
            return false;
        }

        private static bool ExtractRelativeTimeExpression(FilterExpression expression, out TimeSpan offset)
        {
            if ( !(expression is FilterCallExpression constructor) )
            {
                offset = Timeout.InfiniteTimeSpan;
                return false;
            }

            // Now matches only with no operands; Now(x) sets a zero offset but returns false.
            if ( FilterLanguage.IsSameOperator(constructor.OperatorName, "Now") )
            {
                offset = TimeSpan.Zero;
                return constructor.Operands.Length == 0;
            }
            else if ( constructor.Operands.Length == 2 )
            {
                if ( FilterLanguage.IsSameOperator(constructor.OperatorName, "Add")
                    || FilterLanguage.IsSameOperator(constructor.OperatorName, "Subtract") )
                {
                    // Only Now() as the first operand is recognised, so Add(duration, Now()) is
                    // not treated as a relative time.
                    if ( constructor.Operands[0] is FilterCallExpression cx
                        && FilterLanguage.IsSameOperator(cx.OperatorName, "Now")
                        && cx.Operands.Length == 0
                        && ExtractDuration(constructor.Operands[1], out offset) )
                    {
                        // Subtract negates the duration: Subtract(Now(), TimeSpan("1:00:00"))
                        // gives an offset of minus one hour.
                        offset = FilterLanguage.IsSameOperator(constructor.OperatorName, "Add") ? offset : -offset;
                        return true;
                    }
                }
            }


            offset = Timeout.InfiniteTimeSpan;
            return false;
        }

        private static bool ExtractDuration(FilterExpression expression, out TimeSpan duration)
        {
            if ( expression is FilterConstantExpression opx && opx.ConstantValue is decimal longValue )
            {
                // A decimal constant counts as a tick count, with any fraction dropped by the
                // cast, so 10000 is one millisecond.
                duration = TimeSpan.FromTicks((long)longValue);
                return true;
            }
            else if ( expression is FilterCallExpression cux && FilterLanguage.IsSameOperator(cux.OperatorName, "TimeSpan") 
                && cux.Operands.Length == 1 ) 
            {
                // A TimeSpan call over a quoted string, or over exact or case-insensitive text, is
                // parsed with the invariant culture, so "1.02:00:00" is one day and two hours.
                if ( cux.Operands[0] is FilterConstantExpression qx && qx.ConstantValue is string quotedText && TimeSpan.TryParse(quotedText, CultureInfo.InvariantCulture, out duration) )
                {
                    return true;
                } else if ( cux.Operands[0] is FilterTextExpression tx &&  ( tx.Matching == FilterTextMatching.Exact || tx.Matching == FilterTextMatching.Insensitive ) ) 
                {
                    if ( TimeSpan.TryParse(tx.Text, CultureInfo.InvariantCulture, out duration) )
                    {
                        return true;
                    }
                }
            }

            // Timeout.InfiniteTimeSpan is only a failure placeholder; the return value tells
            // whether the duration is usable.
            duration = Timeout.InfiniteTimeSpan;
            return false;
        }

        protected override TimestampClause[] Transform(FilterConstantExpression cx)
        {
            // Non-call nodes never bound Timestamp on their own, so they contribute no clauses.
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterHashExpression hx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterPropertyExpression px)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterSubpropertyExpression spx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterTextExpression tx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterLambdaExpression lmx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterParameterExpression prx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterWildcardExpression wx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FilterArrayExpression ax)
        {
            return NoClauses;
        }
    }
}
