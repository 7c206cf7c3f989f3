/*
 * Reports string literals or text used directly as predicates, returning each one's DumpFormat
 * text as an error message. An empty array means no problem was found.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Analysis;

class StandaloneStringPredicateDetector : SeqExpressionSearch<string>
{
    readonly static string[] NoErrors = [];

    public static string[] Check(SeqExpression expression)
    {
        var detector = new StandaloneStringPredicateDetector();
        // Search reports string operands of logical operators: in "A and 'x'", the constant 'x' is
        // reported.
        var errors = detector.Search(expression).ToList();

        // The root itself is checked separately, since a whole filter that is just 'x' has no
        // logical operator around it.
        if (expression is SeqTextExpression || expression is SeqConstantExpression { ConstantValue: string })
            errors.Add(expression.DumpFormat!);

        return errors.ToArray();
    }

    protected override IEnumerable<string> SearchOne(SeqExpression expression)
    {
        // Only direct operands of logical operators are checked; a string nested deeper, such as
        // inside a comparison, is not reported.
        if (expression is SeqCallExpression lx && ExpressionLanguage.LogicalOperators.Contains(lx.OperatorName))
        {
            foreach (var operand in lx.Operands)
                if (operand is SeqTextExpression or SeqConstantExpression { ConstantValue: string })
                    yield return operand.DumpFormat!;
        }
    }
}
