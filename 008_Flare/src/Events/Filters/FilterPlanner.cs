using System;
using System.Diagnostics;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Compilation;
using Flare.Events.Filters.Costing;
using Flare.Events.Filters.EagerEvaluation;
using Flare.Events.Filters.Expressions;
using Flare.Events.Filters.Fragments;
using Flare.Events.Filters.Optimization;
using Flare.Events.Filters.RangeConstraints;
using Flare.Events.Semantics;
using Serilog;

namespace Flare.Events.Filters
{
    /// <summary>
    /// Turns a parsed filter into a plan by running a fixed sequence of rewrites. Later passes
    /// depend on the shapes that earlier passes produce.
    /// </summary>
    internal static class FilterPlanner
    {
        /// <summary>
        /// Produce a `FilterPlan` from an abstract syntax tree expression, which includes doing
        /// intermediate rewrites of the expression, culminating in a set of simple expressions
        /// that can be easily evaluated per event, quickly.
        /// </summary>
        public static FilterPlan Plan(FilterExpression ast)
        {
            // Avoid modifying the input tree
            if (ast == null)
                throw new ArgumentNullException(nameof(ast));
            // Every pass reassigns `expression`. `ast` keeps the parsed input, so the log line can
            // show both forms.
            var expression = ast;

            // Always perform. Simplify down any constant element arrays into constant arrays.
            // Always desirable because any invocation of `Contains` or strict equality of arrays
            // in an expression tree is otherwise very costly.
            expression = FilterExpressionConstantArrayEvaluator.Evaluate(expression);

            // Always perform. Transform `Not In` into not-a-method-call operator `Not`.
            // The below, per implementation comment, does not know about not-a-method-call operators anyway.
            expression = FilterExpressionNotInRewriter.Rewrite(expression);

            // Always perform until this `Self` concept is eliminated
            expression = FilterExpressionToEventTypeEvaluator.Evaluate(expression);
            // Always perform. Look for event type comparisons and move them first in conjunctions.
            expression = FilterExpressionEventTypeComparison.Rewrite(expression);

            // Always perform. Forwards access, e.g., `*.Value` to `Properties.Value`, as a matter of convenience.
            // Intentionally to be performed very early, because `*` is expensive.
            expression = FilterExpressionPropertiesObjectAccessors.Rewrite(expression);

            // Always perform. Expand any wildcards (`*`) expressions to explicit `OR`s of given conditions.
            // Intentionally to be performed early after any *often* beneficial but
            // case-specific optimizations like event type comparison relocation
            expression = FilterExpressionWildcardComprehension.Expand(expression);

            // Always perform. Replace SQL `LIKE` with `Operator.Matches` equivalent.
            expression = FilterExpressionSqlLikeTransformer.Rewrite(expression);

            // Always perform. Infer and rewrite strings and arrays
            expression = FilterExpressionTextSemantics.Analyze(expression);

            // Always perform. Replace SQL `IS Null|IS not Null` with `Operator.Null` equivalent.
            expression = FilterExpressionSqlIsTransformer.Rewrite(expression);

            // Always perform. Replace any such all-constant subexpression with equivalent `FilterConstantExpression`.
            expression = FilterExpressionConstantSimplifier.Simplify(expression);

            // Always perform. Rewrite `@|...|` and `#|...#` into their regex equivalents.
            expression = FilterExpressionTextMatchingTransformer.Rewrite(expression);

            // Always perform. Extract `JsonTextContains` statements out to the index/text level.
            var requiredPatterns = FilterExpressionRequiredPatternExtractor.Extract(expression);

            // Always perform. Put simplest stuff first in ANDs & ORs.
            expression = FilterExpressionCostReordering.Reorder(expression);

            // Try to improve this query if it matches any known hash containment pattern.
            FilterExpressionHashOptimizer.TryOptimize(expression, out var eventTypeRelevant);

            // Make some optimization based on ranges
            FilterPlanPredicate withinConstrainedRange = null;
            // These are only written by the extractor. When it returns false, the values still
            // reach the plan, but `withinConstrainedRange` stays null and the plan never applies
            // them.
            FilterExpression inInner;
            TimeSpan? rangeStartOffsetFromNow, rangeEndOffsetFromNow;
            DateTime? rangeStartAbsolute, rangeEndAbsolute;
            // The narrower predicate is compiled from the inner expression. It reuses the required
            // patterns taken from the whole expression.
            if (FilterExpressionRangeConstraintExtractor.TryExtractRangeConstraint(expression,
                out inInner, out rangeStartOffsetFromNow, out rangeEndOffsetFromNow, out rangeStartAbsolute, out rangeEndAbsolute))
                withinConstrainedRange = new FilterPlanPredicate(FilterExpressionCompiler.Compile(inInner), GetEquivalentExactId(inInner), requiredPatterns);

            Log.Debug("{Ast} will execute as {Executable}, required fragments {@RequiredFragments} (within constrained range: {WithinConstrainedRange})",
                ast, expression, requiredPatterns, inInner);

            return new FilterPlan(
                actual: expression,
                compiled: FilterExpressionCompiler.Compile(expression),
                isRelevantEventType: eventTypeRelevant,
                equivalentExactId: GetEquivalentExactId(expression), // Fast-path optimization for exact IDs, special cased because of rarity and index availability
                rangeStartOffsetFromNow: rangeStartOffsetFromNow,
                rangeEndOffsetFromNow: rangeEndOffsetFromNow,
                rangeStartAbsolute: rangeStartAbsolute,
                rangeEndAbsolute: rangeEndAbsolute,
                withinConstrainedRange: withinConstrainedRange,
                requiredPatterns: requiredPatterns);
        }

        /// <summary>
        /// Matches only a two-operand `Equal` between the built-in `Id` property and a string
        /// constant that parses as an event key, in either order. Any other shape gives null.
        /// </summary>
        static Guid? GetEquivalentExactId(FilterExpression root)
        {
            if (!(root is FilterCallExpression call))
                return null;

            if (!FilterLanguage.IsRuntimeVariant("Equal", call.OperatorName))
                return null;

            if (call.Operands.Length != 2)
                return null;

            // Both flags must be set by the end. Two `Id` accesses, or two constants, fall through
            // to null.
            var foundIdProperty = false;
            Guid? foundId = default;

            // For each operand of the call, characterize it definitively as an Id property access or an equivalent Id constant.
            foreach (var operand in call.Operands)
            {
                if (operand is FilterPropertyExpression prop)
                {
                    if (!prop.IsBuiltIn || prop.PropertyName != nameof(StructuredEvent.Id))
                        return null; // Property access, but not accessing the built in `Id` property

                    foundIdProperty = true;  // Confirmed only accesses property `Id`
                    continue;
                }

                if (operand is FilterConstantExpression constant &&
                    constant.ConstantValue is string idText)
                {
                    // A null here means the string is not an event id, so the shortcut cannot
                    // apply.
                    foundId = EventAsDocument.ToEventKey(idText);
                    if (foundId == null)
                        return null; // String constant that isn't an event id

                    continue;
                }

                return null; // Some other expression type found in addition to `Id` and one String Guid
            }

            if (foundIdProperty && foundId != null)
                return foundId; // Found Id == "[Guid]"

            return null; // Expression must specify a property access to `Id` and a String Guid constant
        }
    }
}
