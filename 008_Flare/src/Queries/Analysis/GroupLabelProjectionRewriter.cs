/*
 * For grouped queries, replaces a reference to a grouping label with a first call over that
 * grouping's key expression. Aggregate calls are returned whole, so labels inside them stay as
 * they are, and built-in properties are never looked up as labels.
 */
using System;
using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Queries.Planner;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// Rewrites identifiers that reference labels used in grouped queries into aliased key references.
    /// </summary>
    internal class GroupLabelProjectionRewriter: FlareExpressionIdentityTransformer
    {
        public static FlareExpression Rewrite(FlareExpression expression, GroupingInstruction[] groupingInstructions)
        {
            return new GroupLabelProjectionRewriter(groupingInstructions).Transform(expression);
        }

        readonly GroupingInstruction[] _groupingInstructions;

        GroupLabelProjectionRewriter(GroupingInstruction[] groupingInstructions)
        {
            _groupingInstructions = groupingInstructions ?? throw new ArgumentNullException(nameof(groupingInstructions));
        }

        /// <summary>
        /// Returning lx without calling the base keeps the transformer from visiting the
        /// aggregate's operands.
        /// </summary>
        protected override FlareExpression Transform(FlareCallExpression lx) =>
            AggregateOperationFinder.IsAggregateOperatorCall(lx) ? lx : base.Transform(lx);

        protected override FlareExpression Transform(FlarePropertyExpression px)
        {
            if (px.IsBuiltIn) return base.Transform(px);
            
            // Labels are matched with exact, case-sensitive string equality, and the first
            // matching instruction wins, so a duplicate label resolves to the earlier grouping.
            var binding = _groupingInstructions.FirstOrDefault(gi => gi.Label == px.PropertyName);
            if (binding == null) return base.Transform(px);
            // The grouping's own key expression node is placed inside the new call rather than
            // rebuilt.
            return new FlareCallExpression(false, "first",
                new[]
                {
                    binding.KeyExpression,
                });
        }
    }
}
