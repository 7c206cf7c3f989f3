/*
 * Serves as the base for expression rewriters. Each Transform overload handles one node kind and
 * rebuilds compound nodes from their transformed children, so an override in a subclass also takes
 * effect inside nested nodes. Leaf nodes come back as the same instance. Compound nodes are always
 * newly allocated, even when nothing below them changed.
 */
using System.Collections.Generic;
using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Rebuilds each node from its transformed children; leaves are returned as they are.
    /// Subclasses override only the node kinds they change.
    /// </summary>
    internal abstract class FlareExpressionIdentityTransformer : FlareExpressionTransformer<FlareExpression>
    {
        /// <summary>
        /// Case sensitivity and the operator name are kept; only the operands are transformed.
        /// </summary>
        protected override FlareExpression Transform(FlareCallExpression lx) =>
            new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, lx.Operands.Select(Transform).ToArray());

        /// <summary>
        /// Leaves have no children, so the same instance is returned; this keeps reference identity
        /// for later lookups.
        /// </summary>
        protected override FlareExpression Transform(FlareConstantExpression cx) => cx;

        protected override FlareExpression Transform(FlarePropertyExpression px) => px;

        protected override FlareExpression Transform(FlareTextExpression tx) => tx;

        /// <summary>
        /// Parameters are reused as-is; only the body is transformed.
        /// </summary>
        protected override FlareExpression Transform(FlareLambdaExpression lmx) =>
            new FlareLambdaExpression(lmx.Parameters, Transform(lmx.Body));

        protected override FlareExpression Transform(FlareParameterExpression prx) => prx;

        protected override FlareExpression Transform(FlareVariableExpression variable) => variable;

        protected override FlareExpression Transform(FlareWildcardExpression wx) => wx;

        protected override FlareExpression Transform(FlareArrayExpression ax) =>
            new FlareArrayExpression(ax.Elements.Select(Transform).ToArray());

        /// <summary>
        /// Both member keys and member values are transformed, since keys are expressions too.
        /// </summary>
        protected override FlareExpression Transform(FlareObjectExpression ox) =>
            new FlareObjectExpression(ox.Members
                .Select(m => new KeyValuePair<FlareExpression, FlareExpression>(Transform(m.Key), Transform(m.Value)))
                .ToArray());

        /// <summary>
        /// Binding names are kept; ToArray transforms the binding values before the body is
        /// transformed.
        /// </summary>
        protected override FlareExpression Transform(FlareBlockExpression block) =>
            new FlareBlockExpression(block.Bindings
                .Select(b => new KeyValuePair<string, FlareExpression>(b.Key, Transform(b.Value)))
                .ToArray(), Transform(block.Body));
    }
}
