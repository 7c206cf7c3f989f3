/*
 * Rewrites expression trees, rebuilding a node only when one of its children comes back as a
 * different instance and otherwise returning the original node, so callers can detect change with
 * ReferenceEquals. Leaf nodes are returned unchanged, and compound nodes pass each child through
 * Transform before comparing the results. Subclasses override single node kinds to substitute
 * nodes, while untouched branches stay shared between the input and output trees.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionIdentityTransformer :
    SeqExpressionTransformer<SeqExpression>
{
    /// <summary>
    /// Transforms items in order. At the first index whose result differs by reference, it
    /// allocates a copy, keeps the earlier items (already known to be unchanged), stores the
    /// changed one and transforms the rest. For [a, b, c] with only b changing, mutated is [a, b',
    /// Transform(c)] and true is returned. If nothing changes, no array is allocated and mutated is
    /// null.
    /// </summary>
    bool AnyMutated(SeqExpression[] items, [NotNullWhen(true)] out SeqExpression[]? mutated)
    {
        for (var i = 0; i < items.Length; ++i)
        {
            var item = items[i];
            var transformed = Transform(item);
            if (!ReferenceEquals(transformed, item))
            {
                mutated = new SeqExpression[items.Length];
                for (var j = 0; j < i; ++j)
                    mutated[j] = items[j];
                mutated[i] = transformed;
                for (var j = i + 1; j < items.Length; ++j)
                    mutated[j] = Transform(items[j]);
                return true;
            }
        }

        mutated = null;
        return false;
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        return AnyMutated(lx.Operands, out var mutatedOperands)
            ? new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, mutatedOperands)
            : lx;
    }

    protected override SeqExpression Transform(SeqArrayExpression ax)
    {
        return AnyMutated(ax.Elements, out var mutated)
            ? new SeqArrayExpression(mutated!)
            : ax;
    }

    protected override SeqExpression Transform(SeqConstantExpression cx)
    {
        return cx;
    }

    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        return px;
    }

    protected override SeqExpression Transform(SeqVariableExpression variable)
    {
        return variable;
    }

    protected override SeqExpression Transform(SeqTextExpression tx)
    {
        return tx;
    }

    protected override SeqExpression Transform(SeqLambdaExpression lmx)
    {
        var rewrittenBody = Transform(lmx.Body);
        if (!ReferenceEquals(rewrittenBody, lmx.Body))
            return new SeqLambdaExpression(lmx.Parameters, rewrittenBody);

        return lmx;
    }

    protected override SeqExpression Transform(SeqBlockExpression blx)
    {
        var rewrittenBody = Transform(blx.Body);

        // Binding keys are parameter nodes and are kept. Only their values are transformed, and
        // the zip below pairs each original key with its new value by position.
        var origBindingExprs = blx.Bindings.Select(b => b.Value).ToArray();
        var rewriteBindings = AnyMutated(origBindingExprs, out var newBindingExprs);

        if (!ReferenceEquals(rewrittenBody, blx.Body) || rewriteBindings)
        {
            return new SeqBlockExpression(
                rewriteBindings
                    ? blx.Bindings.Zip(newBindingExprs ?? origBindingExprs)
                        .Select(p => new KeyValuePair<SeqParameterExpression, SeqExpression>(p.Item1.Key, p.Item2))
                        .ToArray()
                    : blx.Bindings,
                rewrittenBody);
        }

        return blx;
    }

    protected override SeqExpression Transform(SeqParameterExpression prx)
    {
        return prx;
    }

    protected override SeqExpression Transform(SeqWildcardExpression wx)
    {
        return wx;
    }

    /// <summary>
    /// Rebuilds the object expression on every call, transforming keys and values, so the result is
    /// a new instance even when no member changed.
    /// </summary>
    protected override SeqExpression Transform(SeqObjectExpression ox)
    {
        return new SeqObjectExpression(
            ox.Members.Select(kv => new KeyValuePair<SeqExpression, SeqExpression>(
                Transform(kv.Key),
                Transform(kv.Value)))
                .ToArray());
    }
}
