/*
 * Turns bare text that stands as a boolean into a search of the built-in Message and Exception
 * properties: an Or of two Contains calls that share the text node. Transform rebuilds each call
 * from its transformed operands and replaces text operands only under logical operators. Analyze
 * also covers text that is the entire root.
 */
using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Free text standing as a whole filter, or as an operand of and/or/not, is a search of the
    /// event's message and exception.
    /// </summary>
    internal class FlareExpressionTextSemantics : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Analyze(FlareExpression expression)
        {
            var analyzed = new FlareExpressionTextSemantics().Transform(expression);
            // No call encloses the root, so its text is handled here.
            return analyzed is FlareTextExpression tx ? DocumentContains(tx) : analyzed;
        }

        private static FlareExpression DocumentContains(FlareTextExpression tx) =>
            new FlareCallExpression("Or",
                new FlareCallExpression("Contains", new FlarePropertyExpression("Message", isBuiltIn: true), tx),
                new FlareCallExpression("Contains", new FlarePropertyExpression("Exception", isBuiltIn: true), tx));

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            var ops = lx.Operands.Select(Transform).ToArray();
            // Text under other operators, such as an Equal operand, stays as it is.
            if (ExpressionLanguage.LogicalOperators.Contains(lx.OperatorName))
                ops = ops.Select(o => o is FlareTextExpression tx ? DocumentContains(tx) : o).ToArray();
            return new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, ops);
        }
    }
}
