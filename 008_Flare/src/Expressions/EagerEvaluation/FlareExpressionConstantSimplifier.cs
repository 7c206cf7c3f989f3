using System.Linq;
using Flare.Events;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Expressions.Runtime;

namespace Flare.Expressions.EagerEvaluation
{
    /// <summary>
    /// Evaluates calls whose operands are all constants once, at rewrite time. Now() and
    /// _Seq_Undefined() are left to be evaluated when the expression runs.
    /// </summary>
    internal class FlareExpressionConstantSimplifier : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Simplify(FlareExpression expression) =>
            new FlareExpressionConstantSimplifier().Transform(expression);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            var call = (FlareCallExpression)base.Transform(lx);
            if (call.Operands.Length == 0 || !call.Operands.All(o => o is FlareConstantExpression))
                return call;

            var result = FlareExpressionCompiler.Compile(call)(StructuredEvent.Empty);
            return result is Undefined ? call : new FlareConstantExpression(result);
        }
    }
}
