/*
 * Turns a parsed filter into a runnable plan. Create feeds the expression through a fixed chain of
 * rewrites, constant simplification, cost-based reordering and text-matching rewriting. It then
 * compiles the final tree and asks the hash optimizer for an event-type hash predicate. The plan
 * holds the compiled delegate, the rewritten tree and that predicate together.
 */
using System;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Costing;
using Seq.Storage.Filters.EagerEvaluation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Filters.Optimization;
using Serilog;

namespace Seq.Storage.Filters
{
    class FilterExecutionPlan
    {
        public CompiledFilterExpression Compiled { get; }
        public Func<uint, bool> IsRelevantEventTypeHash { get; }
        public FilterExpression Actual { get; }

        public FilterExecutionPlan(CompiledFilterExpression compiled, FilterExpression actual, Func<uint, bool> isRelevantEventTypeHash)
        {
            if (compiled == null) throw new ArgumentNullException(nameof(compiled));
            if (actual == null) throw new ArgumentNullException(nameof(actual));
            Compiled = compiled;
            IsRelevantEventTypeHash = isRelevantEventTypeHash;
            Actual = actual;
        }

        public static FilterExecutionPlan Create(FilterExpression initial)
        {
            if (initial == null) throw new ArgumentNullException(nameof(initial));

            var expanded = initial;

            // Each pass consumes the previous pass's output, so simplification and reordering see
            // the tree only after the earlier rewrites have run.
            expanded = FilterExpressionEventTypeComparison.Rewrite(expanded);
            expanded = FilterExpressionPropertiesObjectAccessors.Rewrite(expanded);
            expanded = FilterExpressionWildcardComprehension.Expand(expanded);
            expanded = FilterExpressionSqlLikeTransformer.Rewrite(expanded);
            expanded = FilterExpressionTextSemantics.Analyze(expanded);
            expanded = FilterExpressionSqlIsTransformer.Rewrite(expanded);

            expanded = FilterExpressionConstantSimplifier.Simplify(expanded);

            expanded = FilterExpressionCostReordering.Reorder(expanded);

            expanded = FilterExpressionTextMatchingTransformer.Rewrite(expanded);

            // Logs both the input and the rewritten tree, since Actual can differ considerably
            // from what was parsed.
            Log.Debug("{Initial} transformed to {Actual}", initial, expanded);

            Func<uint, bool> isRelevantEventTypeHash;
            // The boolean result of TryOptimize is not checked; whatever the out parameter holds
            // is stored, and the constructor does not null-check this argument as it does the
            // other two.
            FilterExpressionHashOptimizer.TryOptimize(expanded, out isRelevantEventTypeHash);

            return new FilterExecutionPlan(FilterExpressionCompiler.Compile(expanded), expanded, isRelevantEventTypeHash);
        }
    }
}
