/*
 * Turns filter expressions into compiled delegates in three flavours. Each passes the expression
 * through a chain of rewriting passes, compiles it, and wraps the result so the Undefined marker
 * comes back as null. The lifted form runs against a caller-supplied event context. The two pure
 * forms build a context holding a single property: a result value under the result-modification
 * name, or alias values under the aliases name. Expressions reach these values through the two
 * exposed property expressions.
 */
using Seq.Storage.Filters;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.EagerEvaluation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Filters.Costing;
using Seq.Storage.Structured;
using Serilog;

namespace Seq.Storage.Queries.Compilation
{
    static class ExpressionFragmentCompiler
    {
        /// <summary>
        /// Both names are shared by the exposed property expressions and the context built at
        /// evaluation time, so they must stay in step.
        /// </summary>
        const string ResultModificationPropertyName = ".rslt", AliasesPropertyName = ".aliases";

        public static FilterExpression ResultModificationProperty { get; } = new FilterPropertyExpression(ResultModificationPropertyName, false);
        public static FilterExpression AliasesProperty { get; } = new FilterPropertyExpression(AliasesPropertyName, false);

        public static CompiledLiftedFilterExpression CompileAndLift(FilterExpression expression)
        {
            // We can apply transformations 
            var actual = expression;
            // Only the lifted path applies the event-type and properties-object rewrites; the pure
            // paths start at wildcard expansion.
            actual = FilterExpressionToEventTypeEvaluator.Evaluate(actual);
            actual = FilterExpressionEventTypeComparison.Rewrite(actual);
            actual = FilterExpressionPropertiesObjectAccessors.Rewrite(actual);
            actual = FilterExpressionWildcardComprehension.Expand(actual);
            actual = FilterExpressionSqlLikeTransformer.Rewrite(actual);
            actual = FilterExpressionSqlIsTransformer.Rewrite(actual);
            actual = FilterExpressionConstantSimplifier.Simplify(actual);
            // Cost reordering runs after constant simplification, so it sees the already folded
            // expression.
            actual = FilterExpressionCostReordering.Reorder(actual);
            actual = FilterExpressionTextMatchingTransformer.Rewrite(actual);
            Log.Debug("{Initial} transformed to {Actual} (Lifted)", expression, actual);

            var compiled = FilterExpressionCompiler.Compile(actual);

            return new CompiledLiftedFilterExpression(ctx => compiled(ctx).Lift());
        }

        public static CompiledPureUnaryExpression CompilePureUnaryExpression(FilterExpression modification)
        {
            // We can apply filter-time transformations here

            var actual = modification;
            actual = FilterExpressionWildcardComprehension.Expand(actual);
            actual = FilterExpressionSqlLikeTransformer.Rewrite(actual);
            actual = FilterExpressionSqlIsTransformer.Rewrite(actual);
            actual = FilterExpressionConstantSimplifier.Simplify(actual);
            actual = FilterExpressionCostReordering.Reorder(actual);
            actual = FilterExpressionTextMatchingTransformer.Rewrite(actual);
            Log.Debug("{Initial} transformed to {Actual} (Pure Unary)", modification, actual);

            var compiled = FilterExpressionCompiler.Compile(actual);

            // Each call builds a fresh one-property event, so the expression sees the value only
            // through ResultModificationProperty.
            return new CompiledPureUnaryExpression((result) => { var ctx = StructuredEvent.WithProperty(ResultModificationPropertyName, result); return compiled(ctx).Lift(); });
        }

        public static CompiledPureExpression CompilePureExpression(FilterExpression expression)
        {
            // We can apply filter-time transformations here
            var actual = expression;

            actual = FilterExpressionWildcardComprehension.Expand(actual);
            // The text-matching rewrite runs both first and last here, unlike the other two paths,
            // where it runs only last.
            actual = FilterExpressionTextMatchingTransformer.Rewrite(actual);
            actual = FilterExpressionSqlLikeTransformer.Rewrite(actual);
            actual = FilterExpressionSqlIsTransformer.Rewrite(actual);
            actual = FilterExpressionConstantSimplifier.Simplify(actual);
            actual = FilterExpressionCostReordering.Reorder(actual);
            actual = FilterExpressionTextMatchingTransformer.Rewrite(actual);
            Log.Debug("{Initial} transformed to {Actual} (Pure)", expression, actual);

            var compiled = FilterExpressionCompiler.Compile(actual);

            return new CompiledPureExpression(aliasValues => { var ctx = StructuredEvent.WithProperty(AliasesPropertyName, aliasValues); return compiled(ctx).Lift(); });
        }

        /// <summary>
        /// Undefined becomes null; every other value, including null, passes through unchanged,
        /// e.g. 5 stays 5.
        /// </summary>
        static object Lift(this object lowered)
        {
            if (lowered is Undefined)
                return null;
            
            return lowered;
        }
    }
}
