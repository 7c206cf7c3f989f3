using Flare.Events;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Expressions.Costing;
using Flare.Expressions.EagerEvaluation;
using Flare.Expressions.RangeConstraints;
using Flare.Semantics;
using Flare.Time;
using Serilog;
using System;

namespace Flare.Expressions;

public class FilterPlanPredicate
{
    public FlareExpression Expression { get; }
    public CompiledFilterExpression CompiledExpression { get; }
    public Guid? EquivalentExactId { get; }

    public FilterPlanPredicate(
        FlareExpression actual,
        CompiledFilterExpression compiled,
        Guid? equivalentExactId)
    {
        Expression = actual ?? throw new ArgumentNullException(nameof(actual));
        CompiledExpression = compiled ?? throw new ArgumentNullException(nameof(compiled));
        EquivalentExactId = equivalentExactId;
    }

    #region Boolean evaluation
    public bool Includes(StructuredEvent evt)
    {
        var result = CompiledExpression(evt);
        return true.Equals(result);
    }
    #endregion

    public bool IsExactIdMatch(out Guid equivalentExactId)
    {
        equivalentExactId = EquivalentExactId ?? Guid.Empty;
        return EquivalentExactId != null;
    }

    public static FilterPlanPredicate True { get; } = new(
        new FlareConstantExpression(true),
        new(_ => true),
        equivalentExactId: null);
}

internal class FilterPlan : FilterPlanPredicate
{
    public TimeSpan? RangeStartOffsetFromNow { get; }
    public TimeSpan? RangeEndOffsetFromNow { get; }
    public DateTime? RangeStartAbsolute { get; }
    public DateTime? RangeEndAbsolute { get; }
    public FilterPlanPredicate? WithinConstrainedRange { get; }

    public FilterPlan(
        FlareExpression actual,
        CompiledFilterExpression compiled,
        Guid? equivalentExactId,
        TimeSpan? rangeStartOffsetFromNow,
        TimeSpan? rangeEndOffsetFromNow,
        DateTime? rangeStartAbsolute,
        DateTime? rangeEndAbsolute,
        FilterPlanPredicate? withinConstrainedRange)
        : base(actual, compiled, equivalentExactId)
    {
        RangeStartOffsetFromNow = rangeStartOffsetFromNow;
        RangeEndOffsetFromNow = rangeEndOffsetFromNow;
        RangeStartAbsolute = rangeStartAbsolute;
        RangeEndAbsolute = rangeEndAbsolute;
        WithinConstrainedRange = withinConstrainedRange;
    }

    #region Boolean evaluation
    public DateTimeRangeBounds ConstrainBounds(DateTime now, DateTimeRangeBounds initialBounds)
    {
        if (TryApplyRangeConstraint(
            now,
            initialBounds.Start,
            initialBounds.End,
            out var startConstrained,
            out var endConstrained,
            out _))
        {
            return new(start: startConstrained, end: endConstrained);
        }
        else
        {
            return initialBounds;
        }
    }

    public bool TryApplyRangeConstraint(
        DateTime now,
        DateTime? rangeStartUtc,
        DateTime? rangeEndUtc,
        out DateTime? constrainedRangeStartUtc,
        out DateTime? constrainedRangeEndUtc,
        out FilterPlanPredicate? withinConstrainedRange)
    {
        constrainedRangeStartUtc = default;
        constrainedRangeEndUtc = default;
        withinConstrainedRange = default;
        if (WithinConstrainedRange == null)
            return false;

        withinConstrainedRange = WithinConstrainedRange;
        constrainedRangeStartUtc = rangeStartUtc;
        constrainedRangeEndUtc = rangeEndUtc;
        if (RangeStartOffsetFromNow != null)
        {
            var constrainedRangeStartUtcOffsetCandidate = now.Add(RangeStartOffsetFromNow!.Value);
            if (rangeStartUtc == null || constrainedRangeStartUtcOffsetCandidate > rangeStartUtc)
            {
                constrainedRangeStartUtc = constrainedRangeStartUtcOffsetCandidate;
            }
        }
        if (RangeEndOffsetFromNow != null)
        {
            var constrainedRangeEndUtcOffsetCandidate = now.Add(RangeEndOffsetFromNow!.Value);
            if (rangeEndUtc == null || constrainedRangeEndUtcOffsetCandidate < rangeEndUtc)
            {
                constrainedRangeEndUtc = constrainedRangeEndUtcOffsetCandidate;
            }
        }
        if (RangeStartAbsolute != null)
        {
            if (constrainedRangeStartUtc == null || RangeStartAbsolute!.Value > constrainedRangeStartUtc)
            {
                constrainedRangeStartUtc = RangeStartAbsolute;
            }
        }
        if (RangeEndAbsolute != null)
        {
            if (constrainedRangeEndUtc == null || RangeEndAbsolute!.Value < constrainedRangeEndUtc)
            {
                constrainedRangeEndUtc = RangeEndAbsolute;
            }
        }

        return true;
    }
    #endregion

    public override string ToString()
    {
        return "Expression: " + Expression?.ToString();
    }
}

internal static class FilterPlanner
{
    public static FilterPlan Plan(FlareExpression ast)
    {
        if (ast == null)
            throw new ArgumentNullException(nameof(ast));

        var actual = ast;
        actual = FlareExpressionVariadicCallRewriter.Rewrite(actual);
        actual = FlareExpressionConstantArrayEvaluator.Evaluate(actual);
        actual = FlareExpressionNotInRewriter.Rewrite(actual);
        actual = FlareExpressionToEventTypeEvaluator.Evaluate(actual);
        actual = FlareExpressionPropertiesObjectAccessors.Rewrite(actual);
        actual = FlareExpressionWildcardComprehension.Expand(actual);
        actual = FlareExpressionSqlLikeTransformer.Rewrite(actual);
        actual = FlareExpressionTextSemantics.Analyze(actual);
        actual = FlareExpressionConstantSimplifier.Simplify(actual);
        actual = FlareExpressionTextMatchingTransformer.Rewrite(actual);
#if !IGNORE_EXPRESSION_COSTS
        actual = FlareExpressionCostReordering.Reorder(actual);
#endif
        actual = FlareExpressionScalarEqualityOptimizer.Optimize(actual);

        FilterPlanPredicate? withinConstrainedRange = default;
        if (FilterExpressionRangeConstraintExtractor.TryExtractRangeConstraint(
            actual,
            out var tnr,
            out var rangeStartOffsetFromNow,
            out var rangeEndOffsetFromNow,
            out var rangeStartAbsolute,
            out var rangeEndAbsolute))
        {
            withinConstrainedRange = new(tnr, FlareExpressionCompiler.Compile(tnr), GetEquivalentExactId(tnr));
        }

        Log.Debug(
            "{Ast} will execute as {Executable} (within constrained range: {WithinConstrainedRange})",
            ast,
            actual,
            tnr);
        return new(
            actual,
            FlareExpressionCompiler.Compile(actual),
            GetEquivalentExactId(actual),
            rangeStartOffsetFromNow,
            rangeEndOffsetFromNow,
            rangeStartAbsolute,
            rangeEndAbsolute,
            withinConstrainedRange);
    }

    private static Guid? GetEquivalentExactId(FlareExpression root)
    {
        if (root is not FlareCallExpression call ||
            (!ExpressionLanguage.IsSameOperator(call.OperatorName, "Equal") &&
            !ExpressionLanguage.IsSameOperator(call.OperatorName, "_Seq_EqualScalar"))
            || call.Operands.Length != 2)
            return null;

        var foundIdProperty = false;
        Guid? idConstant = default;
        foreach (var operand in call.Operands)
        {
            if (operand is FlarePropertyExpression propertyOperand &&
                propertyOperand.IsBuiltIn && propertyOperand.PropertyName == "Id")
            {
                foundIdProperty = true;
            }
            else if (operand is FlareConstantExpression constantOperand &&
                constantOperand.ConstantValue is string stringConstant &&
                EventAsDocument.TryToEventKey(stringConstant, call.IgnoreCase, out var constantIdValue))
            {
                    idConstant = constantIdValue;
            }
            else
            {
                return null;
            }
        }

        if (foundIdProperty && idConstant != null)
        {
            return idConstant;
        }
        else
        {
            return null;
        }
    }
}
