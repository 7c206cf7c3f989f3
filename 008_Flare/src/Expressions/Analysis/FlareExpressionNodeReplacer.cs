/*
 * Rewrites an expression tree, putting a target node in place of call nodes that are the same
 * instances as the given sources.
 */
using System;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Replaces call nodes, found by reference, with another node.
    /// </summary>
    internal class FlareExpressionNodeReplacer : FlareExpressionIdentityTransformer
    {
        /// <summary>
        /// Sources are matched by reference, so a structurally equal copy of a source is left
        /// alone.
        /// </summary>
        private readonly FlareExpression[] _sources;
        private readonly FlareExpression _target;

        private FlareExpressionNodeReplacer(FlareExpression[] sources, FlareExpression target)
        {
            _sources = sources;
            _target = target;
        }

        public static FlareExpression Replace(FlareExpression expression, FlareExpression source, FlareExpression target) =>
            Replace(expression, new[] { source }, target);

        public static FlareExpression Replace(FlareExpression expression, FlareExpression[] sources, FlareExpression target) =>
            new FlareExpressionNodeReplacer(sources, target).Transform(expression);

        /// <summary>
        /// A matched call is swapped whole and its operands aren't visited. Non-call nodes are
        /// never replaced, and the same target instance may appear at several places.
        /// </summary>
        protected override FlareExpression Transform(FlareCallExpression lx) =>
            Array.Exists(_sources, s => ReferenceEquals(s, lx)) ? _target : base.Transform(lx);
    }
}
