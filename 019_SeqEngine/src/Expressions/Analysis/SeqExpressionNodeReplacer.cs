/*
 * Replaces every subtree of an expression that matches a source with one destination node. With a
 * single source, matching is structural through IsEquivalent; with an array of sources, membership
 * is tested with the array's Contains. The match is checked before a node's children are visited,
 * so a matched subtree is swapped whole and the destination is not searched again. Unmatched nodes
 * go on through the identity transformer, which keeps unchanged branches as the same instances.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionNodeReplacer : SeqExpressionIdentityTransformer
{
    /// <summary>
    /// Exactly one of _source and _sources is set, chosen by the constructor used, and IsSource
    /// checks _source first.
    /// </summary>
    readonly SeqExpression? _source;
    readonly SeqExpression[]? _sources;
    readonly SeqExpression _dest;

    public static SeqExpression Replace(
        SeqExpression expr,
        SeqExpression source,
        SeqExpression dest)
    {
        // For example, replacing the call (A = 1) with a constant true inside (A = 1) and B yields
        // true and B, while A = 2 is left alone because its constant operand differs.
        var rw = new SeqExpressionNodeReplacer(source, dest);
        return rw.Transform(expr);
    }

    public static SeqExpression Replace(
        SeqExpression expr,
        SeqExpression[] sources,
        SeqExpression dest)
    {
        var rw = new SeqExpressionNodeReplacer(sources, dest);
        return rw.Transform(expr);
    }

    SeqExpressionNodeReplacer(
        SeqExpression[] sources,
        SeqExpression dest)
    {
        _sources = sources;
        _source = null;
        _dest = dest;
    }

    SeqExpressionNodeReplacer(
        SeqExpression source,
        SeqExpression dest)
    {
        _source = source;
        _sources = null;
        _dest = dest;
    }

    bool IsSource(SeqExpression expression)
    {
        if (_source != null)
            return IsEquivalent(expression, _source);

        return _sources!.Contains(expression);
    }

    public override SeqExpression Transform(SeqExpression expression)
    {
        if (IsSource(expression))
            return _dest;

        return base.Transform(expression)!;
    }

    /// <summary>
    /// Compares two trees node by node: the same node kind, the same lengths, and pairwise
    /// equivalent children. Operator names go through ExpressionLanguage.IsSameOperator, and
    /// parameters and variables compare by name. Constants compare by Equals on the second value,
    /// with null matching only null. Block binding keys must be the very same parameter instances.
    /// A node kind not listed throws ArgumentOutOfRangeException.
    /// </summary>
    static bool IsEquivalent(SeqExpression first, SeqExpression second)
    {
        return first switch
        {
            SeqArrayExpression lf =>
                second is SeqArrayExpression rt &&
                rt.Elements.Length == lf.Elements.Length &&
                rt.Elements.Zip(lf.Elements)
                    .All(e => IsEquivalent(e.First, e.Second)),

            SeqBlockExpression lf =>
                second is SeqBlockExpression rt &&
                rt.Bindings.Length == lf.Bindings.Length &&
                rt.Bindings.Zip(lf.Bindings)
                    .All(p => ReferenceEquals(p.First.Key, p.Second.Key)
                              && IsEquivalent(p.First.Value, p.Second.Value)) &&
                IsEquivalent(rt.Body, lf.Body),

            SeqCallExpression lf =>
                second is SeqCallExpression rt &&
                rt.IgnoreCase == lf.IgnoreCase &&
                ExpressionLanguage.IsSameOperator(rt.OperatorName, lf.OperatorName) &&
                rt.Operands.Length == lf.Operands.Length &&
                rt.Operands.Zip(lf.Operands)
                    .All(o => IsEquivalent(o.First, o.Second)),

            SeqConstantExpression lf =>
                second is SeqConstantExpression rt &&
                ((rt.ConstantValue is null && lf.ConstantValue is null)
                 || (rt.ConstantValue != null && rt.ConstantValue.Equals(lf.ConstantValue))),

            SeqLambdaExpression lf =>
                second is SeqLambdaExpression rt &&
                rt.Parameters.Length == lf.Parameters.Length &&
                rt.Parameters.Zip(lf.Parameters).All(p => IsEquivalent(p.First, p.Second)) &&
                IsEquivalent(rt.Body, lf.Body),

            SeqObjectExpression lf =>
                second is SeqObjectExpression rt &&
                rt.Members.Length == lf.Members.Length &&
                rt.Members.Zip(lf.Members).All(m => IsEquivalent(m.First.Key, m.Second.Key) && IsEquivalent(m.First.Value, m.Second.Value)),

            SeqParameterExpression lf =>
                second is SeqParameterExpression rt &&
                rt.ParameterName == lf.ParameterName,

            SeqPropertyExpression lf =>
                second is SeqPropertyExpression rt &&
                rt.PropertyName == lf.PropertyName &&
                rt.IsBuiltIn == lf.IsBuiltIn,

            SeqTextExpression lf =>
                second is SeqTextExpression rt &&
                rt.Text == lf.Text &&
                rt.Matching == lf.Matching,

            SeqVariableExpression lf =>
                second is SeqVariableExpression rt &&
                rt.VariableName == lf.VariableName,

            SeqWildcardExpression lf =>
                second is SeqWildcardExpression rt &&
                rt.Wildcard == lf.Wildcard,

            _ => throw new ArgumentOutOfRangeException(nameof(first))
        };
    }
}
