/*
 * Turns a parsed filter expression into an executable plan. Plan runs the expression through a
 * fixed chain of rewrite passes, each taking the previous pass's output. From the result it
 * derives an optional event-type predicate, optional time-range bounds with a separately compiled
 * narrower filter, a compiled core predicate, and an exact event id when the whole filter is an id
 * equality. FilterPlanPredicate wraps a compiled expression and its exact id. FilterPlan adds the
 * rest and, given a concrete time, intersects a caller's range with the extracted bounds.
 */
namespace Seq.Storage.Filters
{
    using System;
    using Seq.Storage.Filters.Analysis;
    using Seq.Storage.Filters.Compilation;
    using Seq.Storage.Filters.EagerEvaluation;
    using Seq.Storage.Filters.Optimization;
    using Seq.Storage.Filters.RangeConstraints;
    using Seq.Storage.Filters.Costing;
    using Seq.Storage.Filters.Expressions;
    using Seq.Storage.Events;
    using Seq.Storage.Structured;
    using global::Serilog;
    static class FilterPlanner
    {
        public static FilterPlan Plan(FilterExpression initial)
        {
            if (initial == null) throw new ArgumentNullException(nameof(initial));

            // Each pass sees only what the pass before it produced, so moving or dropping a pass
            // changes the input of every later pass.
            FilterExpression actual = initial;
            actual = FilterExpressionToEventTypeEvaluator.Evaluate(actual);
            actual = FilterExpressionEventTypeComparison.Rewrite(actual);
            actual = FilterExpressionPropertiesObjectAccessors.Rewrite(actual);
            actual = FilterExpressionWildcardComprehension.Expand(actual);
            actual = FilterExpressionSqlLikeTransformer.Rewrite(actual);
            actual = FilterExpressionTextSemantics.Analyze(actual);
            actual = FilterExpressionSqlIsTransformer.Rewrite(actual);
            actual = FilterExpressionConstantSimplifier.Simplify(actual);
            actual = FilterExpressionCostReordering.Reorder(actual);
            actual = FilterExpressionTextMatchingTransformer.Rewrite(actual);

            Log.Debug("{Initial} transformed to {Actual}", initial, actual);
            Func<uint, bool> isRelevantEventType;
            // The return value is not used: when no hash constraint can be derived, the out value
            // is null and the plan carries a null IsRelevantEventType.
            FilterExpressionHashOptimizer.TryOptimize(actual, out isRelevantEventType);

            FilterPlanPredicate withinConstrainedRange = null;
            TimeSpan? rangeStart, rangeEnd;
            DateTime? rangeStartAbsoluteUtc, rangeEndAbsoluteUtc;
            FilterExpression rangeConstrainedFilter;

            // On success the extractor also yields a filter for use inside the extracted range.
            // That filter is compiled separately and gets its own exact-id check; without a range,
            // withinConstrainedRange stays null.
            if (FilterExpressionRangeConstraintExtractor.TryExtractRangeConstraint(actual, out rangeConstrainedFilter, out rangeStart, out rangeEnd, out rangeStartAbsoluteUtc, out rangeEndAbsoluteUtc))
            {
                var compiled = FilterExpressionCompiler.Compile(rangeConstrainedFilter);
                withinConstrainedRange = new FilterPlanPredicate(
                    compiled,
                    GetEquivalentExactId(rangeConstrainedFilter));
            }

            // The full rewritten expression is compiled whether or not a range was extracted, and
            // it serves as the plan's own predicate.
            var compiledCore = FilterExpressionCompiler.Compile(actual);
            var equivalentExactId = GetEquivalentExactId(actual);

            var plan = new FilterPlan(
                actual,
                compiledCore,
                isRelevantEventType,
                equivalentExactId,
                rangeStart,
                rangeEnd,
                rangeStartAbsoluteUtc,
                rangeEndAbsoluteUtc,
                withinConstrainedRange);

            return plan;
        }

        /// <summary>
        /// Returns a Guid only when the root is a two-operand Equal call (any runtime variant
        /// FilterLanguage accepts). Its operands, in either order, must be the built-in Id property
        /// and a string that EventAsDocument.ToEventKey converts; anything else yields null.
        /// </summary>
        static Guid? GetEquivalentExactId(FilterExpression root)
        {
            var callExpression = root as FilterCallExpression;
            if (callExpression == null ||
                !FilterLanguage.IsRuntimeVariant("Equal", callExpression.OperatorName) ||
                callExpression.Operands.Length != 2)
            {
                return null;
            }

            var foundIdOperand = false;
            Guid? suppliedId = null;
            // Two Id properties set foundIdOperand but leave suppliedId null, and two string
            // constants never set foundIdOperand, so both cases end in null.
            foreach (var operand in callExpression.Operands)
            {
                var propertyOperand = operand as FilterPropertyExpression;
                if (propertyOperand != null)
                {
                    if (!propertyOperand.IsBuiltIn || propertyOperand.PropertyName != "Id")
                    {
                        return null;
                    }

                    foundIdOperand = true;
                    continue;
                }

                var constantOperand = operand as FilterConstantExpression;
                // A non-string constant or any other operand kind, such as a call or text, ends
                // the search at once with null.
                if (constantOperand != null && constantOperand.ConstantValue is string)
                {
                    suppliedId = EventAsDocument.ToEventKey((string)constantOperand.ConstantValue);
                    if (suppliedId == null)
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            return foundIdOperand && suppliedId != null
                ? suppliedId
                : null;
        }
    }

    /// <summary>
    /// Adapts a compiled filter to IStructuredEventFilter and carries the exact event id, if any,
    /// that the filter is equivalent to.
    /// </summary>
    class FilterPlanPredicate : IStructuredEventFilter
    {
        public FilterPlanPredicate(CompiledFilterExpression compiled, Guid? equivalentExactId)
        {
            if (compiled == null) throw new ArgumentNullException(nameof(compiled));
            
            CompiledExpression = compiled;
            EquivalentExactId = equivalentExactId;
        }

        public CompiledFilterExpression CompiledExpression { get; }
        public Guid? EquivalentExactId { get; }

        public bool Includes(StructuredEvent evt)
        {
            var outcome = CompiledExpression(evt);
            // Only a boolean true includes the event; false, null, Undefined.Value or any non-bool
            // result excludes it.
            return object.Equals(true, outcome);
        }

        /// <summary>
        /// Reports whether the filter reduces to a single event id; when it does not, the out value
        /// is Guid.Empty and the result is false.
        /// </summary>
        public bool IsExactIdMatch(out Guid equivalentExactId)
        {
            equivalentExactId = EquivalentExactId ?? Guid.Empty;
            return EquivalentExactId != null;
        }
    }

    /// <summary>
    /// Plan for the whole rewritten expression, extending the predicate with the expression itself,
    /// the event-type predicate and the range bounds found during planning.
    /// </summary>
    class FilterPlan : FilterPlanPredicate
    {
        public FilterPlan(FilterExpression actual, CompiledFilterExpression compiled, Func<uint, bool> isRelevantEventType, Guid? equivalentExactId, TimeSpan? rangeStartOffsetFromNow, TimeSpan? rangeEndOffsetFromNow, DateTime? rangeStartAbsolute, DateTime? rangeEndAbsolute, FilterPlanPredicate withinConstrainedRange) : base(compiled, equivalentExactId)
        {
            if (actual == null) throw new ArgumentNullException(nameof(actual));

            IsRelevantEventType = isRelevantEventType;
            
            Expression = actual;
            RangeStartOffsetFromNow = rangeStartOffsetFromNow;
            RangeEndOffsetFromNow = rangeEndOffsetFromNow;
            RangeStartAbsolute = rangeStartAbsolute;
            RangeEndAbsolute = rangeEndAbsolute;
            WithinConstrainedRange = withinConstrainedRange;
        }

        public FilterExpression Expression { get; }
        public Func<uint, bool> IsRelevantEventType { get; }
        public TimeSpan? RangeStartOffsetFromNow { get; }
        public TimeSpan? RangeEndOffsetFromNow { get; }
        public DateTime? RangeStartAbsolute { get; }
        public DateTime? RangeEndAbsolute { get; }
        public FilterPlanPredicate WithinConstrainedRange { get; }

        /// <summary>
        /// Intersects the caller's range with the plan's bounds: the later start and the earlier
        /// end win, and null on either side means unbounded. Returns false, with every out value
        /// null, when no narrower filter was extracted, even if bounds are set.
        /// </summary>
        public bool TryApplyRangeConstraint(DateTime now,
            DateTime? rangeStartUtc,
            DateTime? rangeEndUtc,
            out DateTime? constrainedRangeStartUtc,
            out DateTime? constrainedRangeEndUtc,
            out FilterPlanPredicate withinConstrainedRange)
        {
            constrainedRangeStartUtc = null;
            constrainedRangeEndUtc = null;
            withinConstrainedRange = null;

            if (WithinConstrainedRange == null)
            {
                return false;
            }

            withinConstrainedRange = WithinConstrainedRange;
            constrainedRangeStartUtc = rangeStartUtc;
            constrainedRangeEndUtc = rangeEndUtc;

            if (RangeStartOffsetFromNow != null)
            {
                // Example: now 12:00 and an offset of minus one hour give 11:00. A caller start of
                // 10:00 then becomes 11:00, while a caller start of 11:30 stays 11:30.
                var extractedRangeStartUtc = now.Add(RangeStartOffsetFromNow.Value);
                if (rangeStartUtc == null || extractedRangeStartUtc > rangeStartUtc.Value)
                {
                    constrainedRangeStartUtc = extractedRangeStartUtc;
                }
            }

            if (RangeEndOffsetFromNow != null)
            {
                // The result is compared directly with the Utc arguments, so now is expected in
                // UTC as well.
                var extractedRangeEndUtc = now.Add(RangeEndOffsetFromNow.Value);
                if (rangeEndUtc == null || extractedRangeEndUtc < rangeEndUtc.Value)
                {
                    constrainedRangeEndUtc = extractedRangeEndUtc;
                }
            }

            // Absolute bounds are compared with the bounds so far, including any set from an offset
            // above.
            if (RangeStartAbsolute != null)
            {
                if (constrainedRangeStartUtc == null ||
                    RangeStartAbsolute.Value > constrainedRangeStartUtc.Value)
                {
                    constrainedRangeStartUtc = RangeStartAbsolute;
                }
            }

            if (RangeEndAbsolute != null)
            {
                if (constrainedRangeEndUtc == null ||
                    RangeEndAbsolute.Value < constrainedRangeEndUtc.Value)
                {
                    constrainedRangeEndUtc = RangeEndAbsolute;
                }
            }

            // Success guarantees withinConstrainedRange is set, but both bounds may still be null
            // when neither the caller nor the plan limits them.
            return true;
        }

        public override string ToString()
        {
            return "Expression: " + Expression;
        }
    }
}
