/*
 * Collects bounds on the built-in Timestamp property from a filter tree. Only And nodes are
 * descended; a range comparison with Timestamp on one side and a recognised time on the other
 * gives one TimestampClause, and every other node, including Or and Not, gives none. Relative
 * times are Now(), Now() + d or Now() - d, where d is a tick count or a TimeSpan literal; absolute
 * times are a tick count or a DateTime literal parsed in invariant culture as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.RangeConstraints
{
    internal class TimestampClauseExtractor : FilterExpressionTransformer<TimestampClause[]>
    {
        /// <summary>
        /// One shared empty array is returned for every node that yields no clause.
        /// </summary>
        static readonly TimestampClause[] NoClauses = new TimestampClause[0];

        static readonly HashSet<string> RangeComparisonOperators = new HashSet<string>(FilterLanguage.OperatorComparer)
        {
            "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual"
        };

        public static TimestampClause[] Extract(FilterExpression expression)
        {
            var extractor = new TimestampClauseExtractor();
            return extractor.Transform(expression);
        }

        protected override TimestampClause[] Transform(FilterCallExpression lx)
        {
            if (lx.Operands.Length == 2)
            {
                if (FilterLanguage.IsSameOperator("And", lx.OperatorName))
                {
                    // Both sides of an And must hold, so each side's clauses are concatenated;
                    // "Timestamp > Now() - TimeSpan('01:00:00') and Timestamp < Now()" yields two
                    // clauses.
                    return Transform(lx.Operands[0]).Concat(Transform(lx.Operands[1])).ToArray();
                }

                if (IsRangeComparison(lx.OperatorName))
                {
                    // Only >= and <= give inclusive bounds; > and < give exclusive ones.
                    var inclusive =
                        FilterLanguage.IsSameOperator("GreaterThanOrEqual", lx.OperatorName) ||
                        FilterLanguage.IsSameOperator("LessThanOrEqual", lx.OperatorName);

                    // With Timestamp on the left, > and >= make a lower bound and < and <= an
                    // upper bound.
                    if (IsTimestamp(lx.Operands[0]))
                    {
                        var lower = FilterLanguage.IsSameOperator("GreaterThanOrEqual", lx.OperatorName) ||
                                    FilterLanguage.IsSameOperator("GreaterThan", lx.OperatorName);

                        TimeSpan relativeOffset;
                        if (ExtractRelativeTimeExpression(lx.Operands[1], out relativeOffset))
                        {
                            // A relative clause carries the offset from now and no absolute time;
                            // the absolute case below does the reverse.
                            return new[] { new TimestampClause(lx, lower, inclusive, relativeOffset, null) };
                        }

                        DateTime absoluteTime;
                        if (ExtractAbsoluteTimeExpression(lx.Operands[1], out absoluteTime))
                        {
                            return new[] { new TimestampClause(lx, lower, inclusive, null, absoluteTime) };
                        }
                    }

                    // With Timestamp on the right the sense flips, so "Now() < Timestamp" is a
                    // lower bound.
                    if (IsTimestamp(lx.Operands[1]))
                    {
                        var lower = FilterLanguage.IsSameOperator("LessThanOrEqual", lx.OperatorName) ||
                                    FilterLanguage.IsSameOperator("LessThan", lx.OperatorName);

                        TimeSpan relativeOffset;
                        if (ExtractRelativeTimeExpression(lx.Operands[0], out relativeOffset))
                        {
                            return new[] { new TimestampClause(lx, lower, inclusive, relativeOffset, null) };
                        }

                        DateTime absoluteTime;
                        if (ExtractAbsoluteTimeExpression(lx.Operands[0], out absoluteTime))
                        {
                            return new[] { new TimestampClause(lx, lower, inclusive, null, absoluteTime) };
                        }
                    }
                }
            }

            // Or, Not, equality, calls with other operand counts and comparisons whose other side
            // is not a recognised time all give no clause.
            return NoClauses;
        }

        static bool IsRangeComparison(string operatorName)
        {
            return RangeComparisonOperators.Contains(operatorName);
        }

        static bool IsTimestamp(FilterExpression expression)
        {
            var px = expression as FilterPropertyExpression;
            // Only the built-in property counts, and its name is compared case-sensitively.
            return px != null && px.IsBuiltIn && px.PropertyName == "Timestamp";
        }

        static bool ExtractAbsoluteTimeExpression(FilterExpression expression, out DateTime absolute)
        {
            var cx = expression as FilterConstantExpression;
            if (cx != null && cx.ConstantValue is decimal)
            {
                // A numeric constant is read as DateTime ticks; values outside DateTime's range
                // are rejected and fall through to the DateTime(...) check.
                var ticks = (long) (decimal) cx.ConstantValue;
                if (ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
                {
                    absolute = new DateTime(ticks, DateTimeKind.Utc);
                    return true;
                }
            }

            var lx = expression as FilterCallExpression;
            if (lx != null && FilterLanguage.IsSameOperator("DateTime", lx.OperatorName) && lx.Operands.Length == 1)
            {
                var scx = lx.Operands[0] as FilterConstantExpression;
                if (scx != null && scx.ConstantValue is string)
                {
                    // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal
                    // shifts a string with "+02:00" back two hours to UTC.
                    return DateTime.TryParse((string) scx.ConstantValue, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out absolute);
                }

                var tx = lx.Operands[0] as FilterTextExpression;
                // Regex text is not parsed as a time; only case-sensitive or case-insensitive
                // plain text is.
                if (tx != null && (tx.Matching == FilterTextMatching.Sensitive ||
                                   tx.Matching == FilterTextMatching.Insensitive))
                {
                    return DateTime.TryParse(tx.Text, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out absolute);
                }
            }

            // On failure the out value is DateTime.MinValue and is not meant to be used.
            absolute = DateTime.MinValue;
            return false;
        }

        static bool ExtractRelativeTimeExpression(FilterExpression expression, out TimeSpan offset)
        {
            var lx = expression as FilterCallExpression;
            if (lx == null)
            {
                // Timeout.InfiniteTimeSpan fills the out value whenever no offset is found.
                offset = Timeout.InfiniteTimeSpan;
                return false;
            }

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "Now"))
            {
                offset = TimeSpan.Zero;
                // Now with any operands sets a zero offset but still reports failure.
                return lx.Operands.Length == 0;
            }

            if (lx.Operands.Length == 2)
            {
                if (FilterLanguage.IsSameOperator(lx.OperatorName, "Add") ||
                    FilterLanguage.IsSameOperator(lx.OperatorName, "Subtract"))
                {
                    var lhs = lx.Operands[0] as FilterCallExpression;
                    // Now() must be the left operand, so "TimeSpan(...) + Now()" is not
                    // recognised.
                    if (lhs != null && FilterLanguage.IsSameOperator(lhs.OperatorName, "Now") &&
                        lhs.Operands.Length == 0)
                    {
                        if (ExtractDuration(lx.Operands[1], out offset))
                        {
                            // Subtract negates the duration: Now() - TimeSpan('00:10:00') gives an
                            // offset of minus ten minutes.
                            offset = FilterLanguage.IsSameOperator(lx.OperatorName, "Add") ? offset : -offset;
                            return true;
                        }
                    }
                }
            }

            offset = Timeout.InfiniteTimeSpan;
            return false;
        }

        static bool ExtractDuration(FilterExpression expression, out TimeSpan duration)
        {
            var cx = expression as FilterConstantExpression;
            if (cx != null && cx.ConstantValue is decimal)
            {
                // A numeric constant is taken as ticks, with any fraction dropped by the cast;
                // 600000000 ticks is one minute.
                duration = TimeSpan.FromTicks((long) (decimal) cx.ConstantValue);
                return true;
            }

            var lx = expression as FilterCallExpression;
            if (lx != null && FilterLanguage.IsSameOperator(lx.OperatorName, "TimeSpan") && lx.Operands.Length == 1)
            {
                var scx = lx.Operands[0] as FilterConstantExpression;
                // TimeSpan.TryParse with invariant culture, so '00:05:00' gives five minutes.
                if (scx != null && scx.ConstantValue is string &&
                    TimeSpan.TryParse((string) scx.ConstantValue, CultureInfo.InvariantCulture, out duration))
                {
                    return true;
                }

                var tx = lx.Operands[0] as FilterTextExpression;
                if (tx != null && (tx.Matching == FilterTextMatching.Sensitive ||
                                   tx.Matching == FilterTextMatching.Insensitive))
                {
                    if (TimeSpan.TryParse(tx.Text, CultureInfo.InvariantCulture, out duration))
                    {
                        return true;
                    }
                }
            }

            duration = Timeout.InfiniteTimeSpan;
            return false;
        }

        protected override TimestampClause[] Transform(FilterConstantExpression cx)
        {
            // Leaf and non-call nodes never constrain Timestamp on their own, so each yields no
            // clause.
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
    }
}
