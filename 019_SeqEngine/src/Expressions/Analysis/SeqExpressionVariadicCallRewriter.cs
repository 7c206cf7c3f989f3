using System.Linq;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

/// <summary>
/// Rewrites calls so optional arguments are explicit and Coalesce/Concat have exactly two operands;
/// all other nodes pass through unchanged.
/// </summary>
class SeqExpressionVariadicCallRewriter : SeqExpressionIdentityTransformer
{
    public static SeqExpression Rewrite(SeqExpression expression)
    {
        return new SeqExpressionVariadicCallRewriter().Transform(expression);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // Children are transformed first, so nested calls are already normalized before this call
        // is inspected.
        var rx = (SeqCallExpression)base.Transform(lx);

        // Special cases: some user functions have optional parameters that aren't
        // filled out by the typical parser rewrites - we do that here.

        if (ExpressionLanguage.IsSameOperator(rx.OperatorName, "Substring"))
        {
            // There are two overloads of Substring: what we'd like to be Substring(s, start)
            // and Substring(s, start, count) where in the two-argument form this implies "to end
            // of string", hence extension required.
            if (rx.Operands.Length == 2)
            {
                // A null count stands for "to end of string", matching the three-argument form.
                rx = new SeqCallExpression(rx.IgnoreCase, rx.OperatorName, rx.Operands[0],
                    rx.Operands[1], new SeqConstantExpression(null));
            }
        }
        else if (ExpressionLanguage.IsSameOperator(rx.OperatorName, "ToIsoString"))
        {
            if (rx.Operands.Length == 1)
            {
                // A zero second argument is added when only the value is given.
                rx = new SeqCallExpression(rx.IgnoreCase, rx.OperatorName, rx.Operands[0],
                    new SeqConstantExpression(0));
            }
        }
        else if (ExpressionLanguage.IsSameOperator(rx.OperatorName, "Coalesce") ||
                 ExpressionLanguage.IsSameOperator(rx.OperatorName, "Concat"))
        {
            if (rx.Operands.Length == 0)
            {
                // With no operands there is nothing to combine, so the result is the undefined
                // call, which is always case-sensitive here.
                return new SeqCallExpression(false, "_Seq_Undefined");
            }
            if (rx.Operands.Length == 1)
            {
                // "Coalesce(x) => x" and "Concat(x) => concat(x, "")" 
                if (ExpressionLanguage.IsSameOperator(rx.OperatorName, "Coalesce"))
                    return rx.Operands.Single();
                
                return new SeqCallExpression(rx.IgnoreCase, rx.OperatorName, rx.Operands[0],
                    new SeqConstantExpression(""));
            }
            
            // Handle as varadic - from the right; "Concat(a, b, c, d)" becomes 
            // "Concat(a, Concat(b, Concat(c, d)))";

            while(rx.Operands.Length > 2)
            {
                // Each pass folds the last two operands into one nested call, so the count drops
                // by one; e.g. four operands take two passes to reach two.
                var operands = new SeqExpression[rx.Operands.Length - 1];
                for (var i = 0; i < rx.Operands.Length - 2; ++i) operands[i] = rx.Operands[i];
                (operands[^1]) = new SeqCallExpression(
                    rx.IgnoreCase, 
                    rx.OperatorName, 
                    rx.Operands[^2], 
                    rx.Operands[^1]);
                // The new call keeps the case flag and operator name, so later passes and
                // evaluation treat it as the same function.
                rx = new SeqCallExpression(rx.IgnoreCase, rx.OperatorName, operands);
            }
        }
        else if (ExpressionLanguage.IsSameOperator(rx.OperatorName, "percentile"))
        {
            if(rx.Operands.Length == 2)
            {
                // A 0.01 third argument is filled in when only two are given.
                rx = new SeqCallExpression(rx.IgnoreCase, rx.OperatorName, rx.Operands[0],
                    rx.Operands[1], new SeqConstantExpression(0.01M));
            }
        }
        else if (ExpressionLanguage.IsSameOperator(rx.OperatorName, "Bucket"))
        {
            if (rx.Operands.Length == 1)
            {
                // A 0.01 second argument is filled in when only the value is given.
                rx = new SeqCallExpression(rx.IgnoreCase, rx.OperatorName, rx.Operands[0],
                    new SeqConstantExpression(0.01M));
            }
        }

        return rx;
    }
}
