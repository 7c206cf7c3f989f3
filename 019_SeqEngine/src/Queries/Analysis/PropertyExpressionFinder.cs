/*
 * Collects every property node in an expression tree into an array, descending through calls,
 * lambdas, blocks, arrays and objects. Constants, text, parameters, variables and wildcards
 * contribute nothing. Results come back in the order they are reached, and duplicates are kept: "A
 * = A" yields A twice. The per-node sequences are lazy and are only built when Find calls ToArray.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Analysis;

class PropertyExpressionFinder : SeqExpressionTransformer<IEnumerable<SeqPropertyExpression>>
{
    /// <summary>
    /// One shared empty array is returned for each leaf that holds no properties.
    /// </summary>
    static readonly SeqPropertyExpression[] NoProperties = [];
    public static SeqPropertyExpression[] Find(SeqExpression fx)
    {
        return new PropertyExpressionFinder().Transform(fx).ToArray();
    }

    /// <summary>
    /// Only the operands are searched; the operator name is not a property.
    /// </summary>
    protected override IEnumerable<SeqPropertyExpression> Transform(SeqCallExpression lx)
    {
        return lx.Operands.SelectMany(Transform);
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqConstantExpression cx)
    {
        return NoProperties;
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqPropertyExpression px)
    {
        return [px];
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqTextExpression tx)
    {
        return NoProperties;
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqLambdaExpression lmx)
    {
        // Only the lambda body is searched, since its parameters map to SeqParameterExpression and
        // yield nothing.
        return Transform(lmx.Body);
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqBlockExpression block)
    {
        // The body comes first, then the value of each binding in order.
        return Transform(block.Body).Concat(block.Bindings.SelectMany(b => Transform(b.Value)));
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqParameterExpression prx)
    {
        return NoProperties;
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqVariableExpression variable)
    {
        return NoProperties;
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqWildcardExpression wx)
    {
        return NoProperties;
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqArrayExpression ax)
    {
        return ax.Elements.SelectMany(Transform);
    }

    protected override IEnumerable<SeqPropertyExpression> Transform(SeqObjectExpression ox)
    {
        // Both the key and the value of each member are searched, so a computed key can contribute
        // properties.
        return ox.Members.SelectMany(kv => Transform(kv.Key).Concat(Transform(kv.Value)));
    }
}
