/*
 * Lists the distinct property names found by Search, built-in and non-built-in alike, since
 * SearchOne yields the name of any property node without checking IsBuiltIn.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionPropertyNameSearch : SeqExpressionSearch<string>
{
    public static IEnumerable<string> FindAll(SeqExpression expression)
    {
        var rw = new SeqExpressionPropertyNameSearch();
        return rw.Search(expression).Distinct();
    }

    protected override IEnumerable<string> SearchOne(SeqExpression expression)
    {
        if (expression is SeqPropertyExpression px)
            yield return px.PropertyName;
    }
}
