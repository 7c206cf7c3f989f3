/*
 * Adapts an expression transformer to QueryTransformer, so it is applied to each clause expression
 * the base visits.
 */
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Analysis;

class QueryExpressionTransformer : QueryTransformer
{
    private readonly SeqExpressionTransformer<SeqExpression> _expressionTransformer;

    public QueryExpressionTransformer(SeqExpressionTransformer<SeqExpression> expressionTransformer)
    {
        _expressionTransformer = expressionTransformer;
    }
    /// <summary>
    /// A null expression from an absent part of the query is passed on as is to the wrapped
    /// transformer.
    /// </summary>
    protected override SeqExpression? Transform(SeqExpression? expression)
    {
        return _expressionTransformer.Transform(expression);
    }
}
