/*
 * Finds the call nodes whose operator name is listed in QueryLanguage.SetFunctions. SearchOne
 * tests one node at a time, and Find returns the sequence from Search without materializing it.
 */
using System.Collections.Generic;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Analysis;

public class SetFunctionFinder : SeqExpressionSearch<SeqCallExpression>
{
    public static IEnumerable<SeqCallExpression> Find(SeqExpression fx)
    {
        var finder = new SetFunctionFinder();
        return finder.Search(fx);
    }

    protected override IEnumerable<SeqCallExpression> SearchOne(SeqExpression expression)
    {
        // Any node that is not a call, or a call to any other operator, yields nothing.
        if (expression is SeqCallExpression lx && QueryLanguage.SetFunctions.Contains(lx.OperatorName))
            yield return lx;
    }
}
