/*
 * Turns a filter expression into TimestampClause bounds on the built-in Timestamp property. Only a
 * chain of two-operand "And" calls is descended, so clauses come only from conjuncts that the
 * whole filter must satisfy. Any other call or node kind, such as "Or", arrays, blocks or lambdas,
 * yields no clauses. Each conjunct that compares Timestamp with a recognized time value yields one
 * clause. A time value is either Now, or Now plus or minus a duration, kept as Offset, or a tick
 * count or DateTime literal, kept as Absolute in UTC.
 */
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Flare.Expressions.RangeConstraints
{
    // Performs a DFS of a Flare expression, building a set of RC clauses
    // for expressions that are comparing the "Timestamp" property with
    // an absolute or relative timespan. We wish to build multiple RC clauses
    // for certain expressions. For example, if the filter expression is:
    // 
    // Timestamp >= DateTime("2022-01-02T03:04:05Z") and
    // Timestamp <= Now - TimeSpan("15:00:00:00")
    // 
    // Then we wish to determine that the universe of events that match this
    // filter constitutes all events with timestamps between the absolute time
    // 2022-01-02T03:04:05Z and 15 days prior to the query execution time, inclusive.
    internal class TimestampClauseExtractor : FlareExpressionTransformer<TimestampClause[]>
    {
        /// <summary>
        /// Shared empty result returned by every branch that finds no clause; since one array
        /// instance is reused, callers must not write into it.
        /// </summary>
        private static readonly TimestampClause[] NoClauses = Array.Empty<TimestampClause>();

        // The set of comparison binary operators applied to terms.
        private static readonly HashSet<string> RangeComparisonOperators =
            new(ExpressionLanguage.OperatorComparer)
            {
                "GreaterThan", "GreaterThanOrEqual",
                "LessThan", "LessThanOrEqual"
            };

        // Given a filter expression, extracts a set of RC clauses.
        public static TimestampClause[] Extract(FlareExpression expression)
        {
            return new TimestampClauseExtractor().Transform(expression);
        }

        protected override TimestampClause[] Transform(FlareCallExpression lx)
        {
            // Only binary calls can be conjunctions or comparisons; any other operand count falls
            // through to NoClauses.
            if (lx.Operands.Length == 2)
            {
                if (ExpressionLanguage.IsSameOperator("And", lx.OperatorName))
                {
                    // Both sides of an And are conjuncts, so their clauses are concatenated;
                    // nested Ands flatten, e.g. (A and B) and C, with three Timestamp comparisons,
                    // gives a three-element array in left-to-right order.
                    return Transform(lx.Operands[0]).Concat(Transform(lx.Operands[1])).ToArray();
                }
                else if (IsRangeComparison(lx.OperatorName))
                {
                    // Set this variable to true if the operator is one of the "OrEqual" variants.
                    var isBoundInclusive =
                        ExpressionLanguage.IsSameOperator("GreaterThanOrEqual", lx.OperatorName) ||
                        ExpressionLanguage.IsSameOperator("LessThanOrEqual", lx.OperatorName);

                    // Check to see if the lhs side of the range comparison is a timestamp.
                    if (IsTimestamp(lx.Operands[0]))
                    {
                        // With Timestamp on the left, a greater-than operator means the timestamp
                        // lies above the other value, so it is a lower bound.
                        var isLowerBound = ExpressionLanguage.IsSameOperator("GreaterThanOrEqual", lx.OperatorName) ||
                            ExpressionLanguage.IsSameOperator("GreaterThan", lx.OperatorName);

                        // Relative forms are tried before absolute ones; if neither matches, the
                        // mirrored check below cannot succeed either, because its time operand
                        // would be Timestamp itself, and the comparison yields NoClauses.
                        if (ExtractRelativeTimeExpression(lx.Operands[1], out var offset))
                        {
                            // The clause keeps the whole comparison call, not just the time
                            // operand, as its Expression.
                            return new[] { new TimestampClause(lx, isLowerBound, isBoundInclusive, offset, absolute: null) };
                        }
                        else if (ExtractAbsoluteTimeExpression(lx.Operands[1], out var absolute))
                        {
                            return new[] { new TimestampClause(lx, isLowerBound, isBoundInclusive, offset: null, absolute) };
                        }
                    }

                    if (IsTimestamp(lx.Operands[1]))
                    {
                        // The operands are swapped here, so the direction flips: X <= Timestamp
                        // means the timestamp is at least X, which gives an inclusive lower bound.
                        var isLowerBound = ExpressionLanguage.IsSameOperator("LessThanOrEqual", lx.OperatorName) ||
                            ExpressionLanguage.IsSameOperator("LessThan", lx.OperatorName);

                        if (ExtractRelativeTimeExpression(lx.Operands[0], out var offset))
                        {
                            return new[] { new TimestampClause(lx, isLowerBound, isBoundInclusive, offset, absolute: null) };
                        }
                        else if (ExtractAbsoluteTimeExpression(lx.Operands[0], out var absolute))
                        {
                            return new[] { new TimestampClause(lx, isLowerBound, isBoundInclusive, offset: null, absolute) };
                        }
                    }
                }
            }

            // Reached for calls that are not binary, for other operators, and for comparisons with
            // no Timestamp side or an unrecognized time value.
            return NoClauses;
        }

        private static bool IsRangeComparison(string operatorName)
        {
            // The set was built with ExpressionLanguage.OperatorComparer, so lookups follow that
            // comparer rather than plain string equality.
            return RangeComparisonOperators.Contains(operatorName);
        }

        // Returns true if the expression is a reference to the built-in "Timestamp" property.
        private static bool IsTimestamp(FlareExpression expression)
        {
            // The name test uses string ==, which is ordinal and case-sensitive, and a
            // non-built-in property named Timestamp does not count.
            return expression is FlarePropertyExpression px && px.IsBuiltIn && px.PropertyName == "Timestamp";
        }

        // Returns true if the expression represents an absolute time.
        private static bool ExtractAbsoluteTimeExpression(FlareExpression expression, out DateTime absolute)
        {
            // A decimal constant is read as a tick count, e.g. 0 becomes 0001-01-01T00:00:00Z.
            // Values outside DateTime's tick range are rejected before the long cast, and the cast
            // truncates any fraction.
            if (expression is FlareConstantExpression cx && cx.ConstantValue is decimal ticks)
            {
                if (ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
                {
                    absolute = new DateTime((long)ticks, DateTimeKind.Utc);
                    return true;
                }
                else
                {
                    absolute = DateTime.MinValue;
                    return false;
                }
            }
            else if (expression is FlareCallExpression dx &&
                ExpressionLanguage.IsSameOperator("DateTime", dx.OperatorName) &&
                dx.Operands.Length == 1)
            {
                if (dx.Operands[0] is FlareConstantExpression dcx && dcx.ConstantValue is string dcs)
                {
                    // AssumeUniversal reads a string without a zone as UTC, and AdjustToUniversal
                    // converts a zoned one, so "2022-01-02T05:04:05+02:00" yields 03:04:05 UTC.
                    return DateTime.TryParse(dcs, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out absolute);
                }
                else if (dx.Operands[0] is FlareTextExpression dtx &&
                    (dtx.Matching == FlareTextMatching.ExactTerm || dtx.Matching == FlareTextMatching.ExactPhrase))
                {
                    // A text operand counts only when its matching is ExactTerm or ExactPhrase;
                    // any other matching kind falls through to the failure result.
                    return DateTime.TryParse(dtx.Text, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out absolute);
                }
            }

            // On failure the out value is DateTime.MinValue, and Transform reads it only after a
            // true return.
            absolute = DateTime.MinValue;
            return false;
        }

        // Checks if the expression is in one of the following forms:
        //  - Now.
        //  - Now + D where D is a duration expression.
        //  - Now - D where D is a duration expression.
        static bool ExtractRelativeTimeExpression(FlareExpression expression, out TimeSpan offset)
        {
            // Every false return sets offset to Timeout.InfiniteTimeSpan, except a "Now" call with
            // operands, which leaves it at zero.
            if (expression is not FlareCallExpression cx)
            {
                offset = Timeout.InfiniteTimeSpan;
                return false;
            }

            if (ExpressionLanguage.IsSameOperator(cx.OperatorName, "Now"))
            {
                offset = TimeSpan.Zero;
                // A bare Now is a zero offset; a "Now" call with any operands is rejected here
                // without trying the Add and Subtract forms.
                return cx.Operands.Length == 0;
            }

            if (cx.Operands.Length == 2)
            {
                if (ExpressionLanguage.IsSameOperator(cx.OperatorName, "Add") ||
                    ExpressionLanguage.IsSameOperator(cx.OperatorName, "Subtract"))
                {
                    // Now must be the left operand, so a form such as D + Now is not recognized.
                    if (cx.Operands[0] is FlareCallExpression lcx &&
                        ExpressionLanguage.IsSameOperator(lcx.OperatorName, "Now") &&
                        lcx.Operands.Length == 0 &&
                        ExtractDuration(cx.Operands[1], out offset))
                    {
                        // Subtract negates the duration, e.g. Now - 600000000 gives an offset of
                        // -60 seconds, since a second is 10,000,000 ticks.
                        offset = ExpressionLanguage.IsSameOperator(cx.OperatorName, "Add") ? offset : -offset;
                        return true;
                    }
                }
            }

            offset = Timeout.InfiniteTimeSpan;
            return false;
        }

        static bool ExtractDuration(FlareExpression expression, out TimeSpan duration)
        {
            // A decimal constant is a tick count, and the long cast truncates any fraction.
            if (((expression as FlareConstantExpression)?.ConstantValue is decimal ticks))
            {
                duration = TimeSpan.FromTicks((long)ticks);
                return true;
            }
            else if (expression is FlareCallExpression cx &&
                ExpressionLanguage.IsSameOperator(cx.OperatorName, "TimeSpan") && cx.Operands.Length == 1)
            {
                // String literals are parsed with the invariant culture, e.g. "01:30:00" gives 90
                // minutes.
                if (cx.Operands[0] is FlareConstantExpression ccx && ccx.ConstantValue is string s &&
                    TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out duration))
                {
                    return true;
                }
                else if (cx.Operands[0] is FlareTextExpression tx &&
                    (tx.Matching == FlareTextMatching.ExactTerm || tx.Matching == FlareTextMatching.ExactPhrase) &&
                    TimeSpan.TryParse(tx.Text, CultureInfo.InvariantCulture, out duration))
                {
                    return true;
                }
            }

            // A failed parse leaves duration as Timeout.InfiniteTimeSpan, and
            // ExtractRelativeTimeExpression then does not take the Add or Subtract branch.
            duration = Timeout.InfiniteTimeSpan;
            return false;
        }

        /// <summary>
        /// Non-call nodes produce no clauses on their own, and the extractor never looks inside
        /// arrays, objects, lambdas or blocks, so comparisons nested in them are ignored.
        /// </summary>
        protected override TimestampClause[] Transform(FlareConstantExpression cx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlarePropertyExpression px)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareTextExpression tx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareLambdaExpression lmx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareBlockExpression block)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareParameterExpression prx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareVariableExpression variable)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareWildcardExpression wx)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareArrayExpression ax)
        {
            return NoClauses;
        }

        protected override TimestampClause[] Transform(FlareObjectExpression ox)
        {
            return NoClauses;
        }
    }
}
