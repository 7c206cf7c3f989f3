using Flare.Events;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Expressions.Costing;
using Flare.Expressions.EagerEvaluation;
using Flare.MemoryEncoding;
using Flare.Semantics;
using Serilog;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Undefined = Flare.Expressions.Runtime.Undefined;

namespace Flare.Expressions;

internal static class ExpressionFragmentCompiler
{
    public static FlareExpression AliasesProperty { get; } = new FlarePropertyExpression(AliasesPropertyName);
    private static readonly PropertySchema AliasesPropertySchema = new(AliasesPropertyName);

    const string AliasesPropertyName = ".aliases";
    static string ResultModificationPropertyName(int index) =>
        $".rslt{index}";
    public static FlareExpression ResultModificationProperty(int index) =>
        new FlarePropertyExpression(ResultModificationPropertyName(index));
    
    private static readonly PropertySchema ResultModificationPropertySchema1 = new(
        ResultModificationPropertyName(0));
    private static readonly PropertySchema ResultModificationPropertySchema2 = new(
        ResultModificationPropertyName(0),
        ResultModificationPropertyName(1));
    private static readonly PropertySchema ResultModificationPropertySchema3 = new(
        ResultModificationPropertyName(0),
        ResultModificationPropertyName(1),
        ResultModificationPropertyName(2));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static PropertySchema ResultModificationPropertySchema(int propertyCount)
    {
        switch (propertyCount)
        {
            case 1: return ResultModificationPropertySchema1;
            case 2: return ResultModificationPropertySchema2;
            case 3: return ResultModificationPropertySchema3;
            default:
            {
                var propertyNames = new string[propertyCount];
                for (var i=0; i<propertyCount; ++i)
                    propertyNames[i] = ResultModificationPropertyName(i);
                return new(propertyNames);
            }
        }
    }

    public static CompiledLiftedFilterExpression CompileAndLift(FlareExpression expression)
    {
        var transformed = expression;
        transformed = FlareExpressionVariadicCallRewriter.Rewrite(transformed);
        transformed = FlareExpressionConstantArrayEvaluator.Evaluate(transformed);
        transformed = FlareExpressionNotInRewriter.Rewrite(transformed);
        transformed = FlareExpressionToEventTypeEvaluator.Evaluate(transformed);
        transformed = FlareExpressionPropertiesObjectAccessors.Rewrite(transformed);
        transformed = FlareExpressionWildcardComprehension.Expand(transformed);
        transformed = FlareExpressionSqlLikeTransformer.Rewrite(transformed);
        transformed = FlareExpressionConstantSimplifier.Simplify(transformed);
        transformed = FlareExpressionTextMatchingTransformer.Rewrite(transformed);
#if !IGNORE_EXPRESSION_COSTS
        transformed = FlareExpressionCostReordering.Reorder(transformed);
#endif
        transformed = FlareExpressionScalarEqualityOptimizer.Optimize(transformed);
        Log.Debug("{Initial} transformed to {Actual} (Lifted)", expression, transformed);
        var compiled = FlareExpressionCompiler.Compile(transformed);
        return new(ctx =>
        {
            var result = compiled(ctx);
            return Lift(result);
        });
    }

    public static CompiledPureUnaryExpression CompilePureUnaryExpression(FlareExpression modification)
    {
        var compiled = CompileRuntimePureExpression(modification);
        return new(results =>
        {
            var ctx = StructuredEvent
                .WithProperties(new(ResultModificationPropertySchema(results.Length), results));
            var result = compiled(ctx);
            return Lift(result);
        });
    }

    public static CompiledPureExpression CompilePureExpression(FlareExpression expression)
    {
        var compiled = CompileRuntimePureExpression(expression);
        return new(aliasValues =>
        {
            var ctx = StructuredEvent
                .WithProperties(new(AliasesPropertySchema, new object[] { aliasValues }));
            var result = compiled(ctx);
            return Lift(result);
        });
    }

    public static CompiledFilterExpression CompileRuntimePureExpression(FlareExpression expression)
    {
        var transformed = expression;
        transformed = FlareExpressionVariadicCallRewriter.Rewrite(transformed);
        transformed = FlareExpressionConstantArrayEvaluator.Evaluate(transformed);
        transformed = FlareExpressionNotInRewriter.Rewrite(transformed);
        transformed = FlareExpressionWildcardComprehension.Expand(transformed);
        transformed = FlareExpressionSqlLikeTransformer.Rewrite(transformed);
        transformed = FlareExpressionConstantSimplifier.Simplify(transformed);
        transformed = FlareExpressionTextMatchingTransformer.Rewrite(transformed);
#if !IGNORE_EXPRESSION_COSTS
        transformed = FlareExpressionCostReordering.Reorder(transformed);
#endif
        transformed = FlareExpressionScalarEqualityOptimizer.Optimize(transformed);
        Log.Debug("{Initial} transformed to {Actual} (Pure)", expression, transformed);
        return FlareExpressionCompiler.Compile(transformed);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static object? Lift(object lowered)
    {
        if (lowered is Undefined)
            return null;
        return lowered;
    }
}
