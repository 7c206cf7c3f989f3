using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Costing
{
    /// <summary>
    /// Puts the cheaper operand of `and` and `or` first, so that short-circuiting skips the
    /// costlier one more often.
    /// </summary>
    internal class FlareExpressionCostReordering : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Reorder(FlareExpression expression) =>
            new FlareExpressionCostReordering().Transform(expression);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            var call = (FlareCallExpression)base.Transform(lx);
            if (call.Operands.Length == 2 &&
                (ExpressionLanguage.IsSameOperator(call.OperatorName, "And") || ExpressionLanguage.IsSameOperator(call.OperatorName, "Or")) &&
                Cost(call.Operands[1]) < Cost(call.Operands[0]))
                return new FlareCallExpression(call.IgnoreCase, call.OperatorName, call.Operands[1], call.Operands[0]);

            return call;
        }

        /// <summary>
        /// A rough count of the work in evaluating a node: each call and lambda costs one more
        /// than its operands, pattern and case-insensitive matching cost extra.
        /// </summary>
        private static int Cost(FlareExpression expression) => expression switch
        {
            FlareCallExpression call => 1 + call.Operands.Sum(Cost) +
                (call.OperatorName.EndsWith("Pattern") ? 8 : call.OperatorName.EndsWith("IgnoreCase") ? 2 : 0),
            FlareLambdaExpression lambda => 4 + Cost(lambda.Body),
            FlareArrayExpression array => array.Elements.Sum(Cost),
            FlareObjectExpression obj => obj.Members.Sum(m => Cost(m.Key) + Cost(m.Value)),
            FlareBlockExpression block => block.Bindings.Sum(b => Cost(b.Value)) + Cost(block.Body),
            _ => 0
        };
    }
}
