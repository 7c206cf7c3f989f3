/*
 * Array literal node. Equivalence compares elements pairwise in order, and a null element array is
 * rejected.
 */
using System;

namespace Flare.Expressions.Ast
{
    public class FlareArrayExpression : FlareExpression
    {
        public FlareArrayExpression(FlareExpression[] elements) =>
            Elements = elements ?? throw new ArgumentNullException(nameof(elements));

        public FlareExpression[] Elements { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareArrayExpression ax && AreEquivalent(ax.Elements, Elements);
    }
}
