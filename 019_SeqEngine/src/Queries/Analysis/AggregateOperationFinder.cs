/*
 * Collects the aggregate-operator calls in an expression tree. SearchOne yields nothing, so
 * results come only from SearchChildren. It returns an aggregate call itself in place of its
 * children, so an aggregate inside another aggregate's arguments is never reported.
 */
using System.Collections.Generic;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Analysis;

public class AggregateOperationFinder : SeqExpressionSearch<SeqCallExpression>
{
    public static IEnumerable<SeqCallExpression> Find(SeqExpression fx)
    {
        var search = new AggregateOperationFinder();
        return search.Search(fx);
    }

    protected override IEnumerable<SeqCallExpression> SearchOne(SeqExpression expression)
    {
        return [];
    }

    protected override IEnumerable<SeqCallExpression> SearchChildren(SeqExpression parent)
    {
        return parent is SeqCallExpression lx && IsAggregateOperatorCall(lx) ? [lx] : base.SearchChildren(parent);
    }

    /// <summary>
    /// Only the operator name is checked, against QueryLanguage.AggregateOperators; the arguments
    /// play no part.
    /// </summary>
    public static bool IsAggregateOperatorCall(SeqCallExpression lx) => QueryLanguage.AggregateOperators.Contains(lx.OperatorName);
}
