/*
 * Turns a parsed filter expression into an executable delegate. A fixed chain of rewrite passes
 * normalizes the tree, FilterExpressionCompiler compiles the result, and Lift converts internal
 * values into plain ones for callers. CompileModification reuses that pipeline to post-process an
 * existing result by exposing it as a property on a new event.
 */
using System.Diagnostics;
using System.Reflection.Emit;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Costing;
using Seq.Storage.Filters.EagerEvaluation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Filters.Termination;
using Seq.Storage.Structured;
using Seq.Storage.Util;

using Serilog;

namespace Seq.Storage.Filters
{
    static class ExpressionCompiler
    {
        public static CompiledLiftedFilterExpression CompileAndLift(FilterExpression expression)
        {
            var expr = expression;

            // Each pass consumes the previous pass's output, so simplification and cost reordering
            // see a tree that has already been expanded and rewritten.
            expr = FilterExpressionEventTypeComparison.Rewrite(expr);
            expr = FilterExpressionPropertiesObjectAccessors.Rewrite(expr);
            expr = FilterExpressionWildcardComprehension.Expand(expr);
            expr = FilterExpressionSqlLikeTransformer.Rewrite(expr);
            expr = FilterExpressionSqlIsTransformer.Rewrite(expr);
            expr = FilterExpressionConstantSimplifier.Simplify(expr);
            expr = FilterExpressionCostReordering.Reorder(expr);
            Log.Debug("{Initial} transformed to {Actual} (Lifted)", expression, expr);

            var compiled = FilterExpressionCompiler.Compile(expr);
            return new CompiledLiftedFilterExpression(ctx => Lift(compiled(ctx)));
        }

        /// <summary>
        /// Undefined becomes null and a TextLiteral becomes its string; anything else passes
        /// through unchanged.
        /// </summary>
        static object Lift(object lowered)
        {
            if (lowered is Undefined)
                return null;

            var text = lowered as TextLiteral;
            if (text != null)
                return text.Text;

            return lowered;
        }

        /// <summary>
        /// Reserved property name under which CompileModification stores the prior result;
        /// expressions read that result through ResultModificationProperty.
        /// </summary>
        const string ResultModificationPropertyName = ".rslt";
        public static FilterExpression ResultModificationProperty { get; } = new FilterPropertyExpression(ResultModificationPropertyName, false);

        public static CompiledResultModification CompileModification(FilterExpression modification)
        {
            var expr = modification;
            // Starts at wildcard expansion and leaves out the event-type and properties-accessor
            // rewrites that CompileAndLift applies.
            expr = FilterExpressionWildcardComprehension.Expand(expr);
            expr = FilterExpressionSqlLikeTransformer.Rewrite(expr);
            expr = FilterExpressionSqlIsTransformer.Rewrite(expr);
            expr = FilterExpressionConstantSimplifier.Simplify(expr);
            expr = FilterExpressionCostReordering.Reorder(expr);
            Log.Debug("{Initial} transformed to {Actual} (Modification)", modification, expr);

            var compiled = FilterExpressionCompiler.Compile(expr);
            return new CompiledResultModification(result =>
            {
                // The result is placed on a new event under the reserved name, so the compiled
                // modification evaluates against it like any event property.
                var modified = StructuredEvent.WithProperty(ResultModificationPropertyName, result);
                var lowered = compiled(modified);
                return Lift(lowered);
            });
        }
    }
}
