/*
 * Collects the property references in an expression that lie outside aggregate calls. SearchOne
 * yields a node when it is a property expression. SearchChildren returns nothing for an aggregate
 * call, so properties used only as that call's arguments are skipped. For b added to an aggregate
 * over a, only b is found.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Analysis;

public class BarePropertyFinder : SeqExpressionSearch<SeqPropertyExpression>
{
    public static IEnumerable<SeqPropertyExpression> FindBareProperties(SeqExpression expression)
    {
        var search = new BarePropertyFinder();
        return search.Search(expression);
    }

    protected override IEnumerable<SeqPropertyExpression> SearchOne(SeqExpression expression)
    {
        if (expression is SeqPropertyExpression px)
            yield return px;
    }

    protected override IEnumerable<SeqPropertyExpression> SearchChildren(SeqExpression expression)
    {
        return expression is SeqCallExpression lx && AggregateOperationFinder.IsAggregateOperatorCall(lx)
               ? Enumerable.Empty<SeqPropertyExpression>()
               : base.SearchChildren(expression);
    }
}
