/*
 * Finds simple bounds on the built-in Timestamp property within a filter expression. A binary
 * "And" is split into its two sides, and the results are concatenated. A range comparison between
 * Timestamp and a recognised time expression becomes one TimestampClause. The other side is either
 * Now() plus or minus an optional duration, giving a relative offset, or a tick count or
 * DateTime(...) literal, giving an absolute UTC instant. Every other node yields no clauses, so
 * bounds inside Or, Not, lambdas or blocks are never reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.RangeConstraints;

/// <summary>
/// One Timestamp bound. Expression keeps the whole comparison call it came from. Exactly one of
/// Offset (relative to Now()) and Absolute is set.
/// </summary>
internal class TimestampClause
{
    public SeqExpression Expression { get; }
    public bool IsLowerBound { get; }
    public bool IsBoundInclusive { get; }
    public TimeSpan? Offset { get; }
    public DateTime? Absolute { get; }

    public TimestampClause(SeqExpression expression, bool isLowerBound, bool isBoundInclusive, TimeSpan? offset, DateTime? absolute)
    {
        // Rejects both values being set and both being null, so consumers can branch on HasValue
        // alone.
        if (offset.HasValue && absolute.HasValue || !offset.HasValue && !absolute.HasValue)
            throw new ArgumentException("Only one of offset or absolute must be specified.");

        Expression = expression;
        IsLowerBound = isLowerBound;
        IsBoundInclusive = isBoundInclusive;
        Offset = offset;
        Absolute = absolute;
    }
}

internal class TimestampClauseExtractor : SeqExpressionTransformer<TimestampClause[]>
{
    static readonly TimestampClause[] NoClauses = [];

    public static TimestampClause[] Extract(SeqExpression expression)
    {
        return new TimestampClauseExtractor().Transform(expression);
    }

    protected override TimestampClause[] Transform(SeqCallExpression lx)
    {
        if (lx.Operands.Length == 2)
        {
            if (lx.OperatorName.IsSameOperator("And"))
            {
                // Clauses from both sides are kept, in left-then-right order. Duplicates are not
                // merged.
                return
                    [
                        ..Transform(lx.Operands[0]),
                        ..Transform(lx.Operands[1])
                    ];
            }

            // Timestamp >= Now()
            // Timestamp >= Now() - 1d
            // Timestamp >= DateTime("2024-02-04T13:09:57Z")
            if (IsRangeComparison(lx.OperatorName))
            {
                // Strict comparisons (GreaterThan, LessThan) give an exclusive bound.
                var isInclusive = lx.OperatorName.IsSameOperator("GreaterThanOrEqual") || lx.OperatorName.IsSameOperator("LessThanOrEqual");

                if (IsTimestamp(lx.Operands[0]))
                {
                    // With Timestamp on the left, a "greater" operator means the bound is a lower
                    // bound, as in Timestamp >= X.
                    var isLowerBound = lx.OperatorName.IsSameOperator("GreaterThanOrEqual") || lx.OperatorName.IsSameOperator("GreaterThan");
                    if (ExtractRelativeTimeExpression(lx.Operands[1], out var offset))
                    {
                        return [new TimestampClause(lx, isLowerBound, isInclusive, offset, null)];
                    }

                    if (ExtractAbsoluteTimeExpression(lx.Operands[1], out var absolute))
                    {
                        return [new TimestampClause(lx, isLowerBound, isInclusive, null, absolute)];
                    }
                }

                // If the left side is Timestamp but its partner is not recognised, this check
                // still runs. It can succeed only if the right side is also Timestamp.
                if (IsTimestamp(lx.Operands[1]))
                {
                    // The operands are swapped here, so the roles invert. X < Timestamp means
                    // Timestamp > X, which is a lower bound.
                    var isLowerBound = lx.OperatorName.IsSameOperator("LessThanOrEqual") || lx.OperatorName.IsSameOperator("LessThan");
                    if (ExtractRelativeTimeExpression(lx.Operands[0], out var offset))
                    {
                        return [new TimestampClause(lx, isLowerBound, isInclusive, offset, null)];
                    }

                    if (ExtractAbsoluteTimeExpression(lx.Operands[0], out var absolute))
                    {
                        return [new TimestampClause(lx, isLowerBound, isInclusive, null, absolute)];
                    }
                }
            }
        }

        return NoClauses;
    }

    /// <summary>
    /// Membership uses the expression language's operator comparer, matching how IsSameOperator
    /// compares names elsewhere.
    /// </summary>
    private static readonly HashSet<string> RangeComparisonOperators = new(ExpressionLanguage.OperatorComparer)
    {
        "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual"
    };

    private static bool IsRangeComparison(string operatorName)
    {
        return RangeComparisonOperators.Contains(operatorName);
    }

    private static bool IsTimestamp(SeqExpression expression)
    {
        // Only the built-in Timestamp property counts. A user property with the same name does
        // not.
        return expression is SeqPropertyExpression { IsBuiltIn: true, PropertyName: "Timestamp" };
    }

    private static bool ExtractAbsoluteTimeExpression(SeqExpression expression, out DateTime absolute)
    {
        // Step1: A constant epoch literal
        if (expression is SeqConstantExpression { ConstantValue: decimal epochTicksDecimal })
        {
            // The decimal is truncated to whole ticks, and then values outside the DateTime range
            // are refused. For example, 638426033970000000.7 becomes 638426033970000000 ticks, as
            // UTC.
            var epochTicks = (long)epochTicksDecimal;
            if (epochTicks >= DateTime.MinValue.Ticks && epochTicks <= DateTime.MaxValue.Ticks)
            {
                absolute = new DateTime(epochTicks, DateTimeKind.Utc);
                return true;
            }
        }

        // Step2: A datetime literal
        if (expression is SeqCallExpression lx
            && lx.OperatorName.IsSameOperator("DateTime")
            && lx.Operands.Length == 1)
        {
            // DateTime("...")
            if (lx.Operands[0] is SeqConstantExpression { ConstantValue: string dateTimeText })
            {
                // The text is parsed with the invariant culture, and text without a zone is read
                // as UTC. The result is always converted to UTC. Unparseable text returns false.
                return DateTime.TryParse(dateTimeText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out absolute);
            }

            // DateTime(@"...")
            if (lx.Operands[0] is SeqTextExpression { Matching: SeqTextMatching.Exact or SeqTextMatching.RegularExpression } tx)
            {
                return DateTime.TryParse(tx.Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out absolute);
            }
        }

        // MinValue is only a placeholder on failure. Callers must test the return value.
        absolute = DateTime.MinValue;
        return false;
    }

    private static bool ExtractRelativeTimeExpression(SeqExpression expression, out TimeSpan offset)
    {
        // Step1: Just Now() (upper bound only)
        if (expression is SeqCallExpression lx)
        {
            // A call named Now ends the check here, whatever the operand count. Now(x) returns
            // false rather than trying the Add/Subtract path.
            if (lx.OperatorName.IsSameOperator("Now"))
            {
                offset = TimeSpan.Zero;
                return lx.Operands.Length == 0;
            }

            // Step2: Now() - Duration
            if (lx.Operands.Length == 2)
            {
                if (lx.OperatorName.IsSameOperator("Add") ||
                    lx.OperatorName.IsSameOperator("Subtract"))
                {
                    // Only Now() as the left operand is accepted, so Duration + Now() and Now() -
                    // Now() - 1d are not recognised.
                    if (lx.Operands[0] is SeqCallExpression nowx &&
                        nowx.OperatorName.IsSameOperator("Now") &&
                        nowx.Operands.Length == 0 &&
                        ExtractDuration(lx.Operands[1], out offset))
                    {
                        // Subtraction negates the duration. For example, Now() - 864000000000
                        // ticks gives an offset of minus one day, and Now() + the same gives plus
                        // one day.
                        offset = lx.OperatorName.IsSameOperator("Add") ? offset : -offset;
                        return true;
                    }
                }
            }
        }

        // InfiniteTimeSpan is only a placeholder here. The boolean result is what callers go by.
        offset = Timeout.InfiniteTimeSpan;
        return false;
    }

    private static bool ExtractDuration(SeqExpression expression, out TimeSpan duration)
    {
        // Step1: Duration as ticks
        if (((expression as SeqConstantExpression)?.ConstantValue) is decimal ticks)
        {
            // The decimal is truncated to a whole tick count.
            duration = TimeSpan.FromTicks((long) ticks);
            return true;
        }

        // Step2: TimeSpan("...") literal
        if (expression is SeqCallExpression lx &&
            lx.OperatorName.IsSameOperator("TimeSpan") &&
            lx.Operands.Length == 1)
        {
            // TimeSpan text is parsed with the invariant culture. A constant string that fails to
            // parse falls through to the text-literal check and then to false.
            if (lx.Operands[0] is SeqConstantExpression { ConstantValue: string timespanText } &&
                TimeSpan.TryParse(timespanText, CultureInfo.InvariantCulture, out duration))
            {
                return true;
            }

            if (lx.Operands[0] is SeqTextExpression { Matching: SeqTextMatching.Exact or SeqTextMatching.RegularExpression } tx &&
                TimeSpan.TryParse(tx.Text, CultureInfo.InvariantCulture, out duration))
            {
                return true;
            }
        }

        // InfiniteTimeSpan is returned only alongside false.
        duration = Timeout.InfiniteTimeSpan;
        return false;
    }

    /// <summary>
    /// All non-call nodes yield the shared empty array, so a bare constant or property contributes
    /// no bounds.
    /// </summary>
    protected override TimestampClause[] Transform(SeqConstantExpression cx)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqPropertyExpression px)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqTextExpression tx)
    {
        return NoClauses;
    }

    /// <summary>
    /// The bodies of lambdas and blocks are not searched, so comparisons nested inside them are not
    /// extracted.
    /// </summary>
    protected override TimestampClause[] Transform(SeqLambdaExpression lmx)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqBlockExpression block)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqParameterExpression prx)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqVariableExpression variable)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqWildcardExpression wx)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqArrayExpression ax)
    {
        return NoClauses;
    }

    protected override TimestampClause[] Transform(SeqObjectExpression ox)
    {
        return NoClauses;
    }
}
