/*
 * Binds a lambda body to its parameters by turning each non-built-in property reference whose name
 * matches a parameter into that parameter node. Other nodes pass through the identity transformer.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionParameterBinder : SeqExpressionIdentityTransformer
{
    readonly Dictionary<string, SeqParameterExpression> _names;

    SeqExpressionParameterBinder(Dictionary<string, SeqParameterExpression> names)
    {
        _names = names;
    }

    public static SeqExpression BindBody(IEnumerable<SeqParameterExpression> parameters, SeqExpression unboundBody)
    {
        var map = new Dictionary<string, SeqParameterExpression>();
        // If two parameters share a name, the later one wins.
        foreach (var p in parameters)
            map[p.ParameterName] = p;

        var rewriter = new SeqExpressionParameterBinder(map);
        return rewriter.Transform(unboundBody);
    }

    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        // Built-in properties are never bound, even when a parameter shares their name.
        if (!px.IsBuiltIn && _names.TryGetValue(px.PropertyName, out var param))
            return param;

        return base.Transform(px);
    }
}
