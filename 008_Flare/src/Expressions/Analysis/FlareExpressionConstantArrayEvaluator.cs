using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Replaces an array whose elements are all constants with a constant holding that array,
    /// innermost arrays first.
    /// </summary>
    internal class FlareExpressionConstantArrayEvaluator : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Evaluate(FlareExpression expression) =>
            new FlareExpressionConstantArrayEvaluator().Transform(expression);

        protected override FlareExpression Transform(FlareArrayExpression ax)
        {
            var elements = ax.Elements.Select(Transform).ToArray();
            if (elements.All(el => el is FlareConstantExpression))
                return new FlareConstantExpression(elements.Cast<FlareConstantExpression>().Select(ce => ce.ConstantValue).ToArray());

            return new FlareArrayExpression(elements);
        }
    }
}
