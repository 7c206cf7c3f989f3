/*
 * Gives bare text a document-search meaning: a text node that is the whole expression, or an
 * operand of a logical operator, becomes a check, not ignoring case, that Message or Exception
 * contains it. Operands are rewritten first, so nested calls are handled bottom-up.
 */
using System.Linq;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionTextSemantics : SeqExpressionIdentityTransformer
{
    public static SeqExpression Rewrite(SeqExpression expression)
    {
        SeqExpression result = new SeqExpressionTextSemantics().Transform(expression);
        if (result is SeqTextExpression tx)
            result = DocumentContains(tx);

        return result;
    }

    /// <summary>
    /// Example: text "x" becomes Or(Contains(Message, "x"), Contains(Exception, "x")).
    /// </summary>
    static SeqExpression DocumentContains(SeqTextExpression tx)
    {
        var messageContains = new SeqCallExpression(false, "Contains", new SeqPropertyExpression("Message", true), tx);
        var exceptionContains = new SeqCallExpression(false, "Contains", new SeqPropertyExpression("Exception", true), tx);
        return new SeqCallExpression(false, "Or", messageContains, exceptionContains);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        var operands = lx.Operands.Select(Transform).ToArray();

        if (ExpressionLanguage.LogicalOperators.Contains(lx.OperatorName))
        {
            // Text under other operators, such as comparisons, stays as text.
            operands = operands.Select(o => o is SeqTextExpression tx ? DocumentContains(tx) : o).ToArray();
        }

        return new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, operands);
    }
}
