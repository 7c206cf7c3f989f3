/*
 * Defines a visitor over the expression tree. The public Transform picks the protected overload
 * that matches the node's runtime class, and subclasses implement all eleven overloads to produce
 * a TResult of their choosing, such as a rebuilt tree or a search hit. Subclasses recurse by
 * calling the public Transform on child nodes.
 */
using System;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Dispatches on the node's class to one overload per node kind. Each subclass decides what
    /// every kind of node turns into.
    /// </summary>
    internal abstract class FlareExpressionTransformer<TResult>
    {
        protected abstract TResult Transform(FlareCallExpression lx);
        protected abstract TResult Transform(FlareConstantExpression cx);
        protected abstract TResult Transform(FlarePropertyExpression px);
        protected abstract TResult Transform(FlareTextExpression tx);
        protected abstract TResult Transform(FlareLambdaExpression lmx);
        protected abstract TResult Transform(FlareParameterExpression prx);
        protected abstract TResult Transform(FlareVariableExpression variable);
        protected abstract TResult Transform(FlareWildcardExpression wx);
        protected abstract TResult Transform(FlareArrayExpression ax);
        protected abstract TResult Transform(FlareObjectExpression ox);
        protected abstract TResult Transform(FlareBlockExpression block);

        /// <summary>
        /// A FlareExpression subclass without a case here throws FlareException naming its class,
        /// so a new node kind needs both an arm here and an abstract overload above.
        /// </summary>
        public TResult Transform(FlareExpression expression) =>
            expression switch
            {
                FlareCallExpression lx => Transform(lx),
                FlareConstantExpression cx => Transform(cx),
                FlarePropertyExpression px => Transform(px),
                FlareTextExpression tx => Transform(tx),
                FlareLambdaExpression lmx => Transform(lmx),
                FlareParameterExpression prx => Transform(prx),
                FlareVariableExpression variable => Transform(variable),
                FlareWildcardExpression wx => Transform(wx),
                FlareArrayExpression ax => Transform(ax),
                FlareObjectExpression ox => Transform(ox),
                FlareBlockExpression block => Transform(block),
                _ => throw new FlareException(expression.GetType().Name + " is not a valid expression type")
            };
    }
}
