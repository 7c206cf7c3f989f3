/*
 * Collects filter expressions and joins them into one And expression. Inputs may be a signal's
 * non-blank filters, a filter string parsed strictly, or an already-parsed expression. Build
 * returns null when nothing was added. The And tree is built by halving the list, so its depth
 * grows with the log of the element count rather than with the count itself.
 */
using System.Buffers;
using Seq.Data.Signals;
using Seq.Engine;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;

namespace Seq.Features.Filtering;

class CombinedFilterBuilder
{
    readonly ArrayBufferWriter<SeqExpression> _elements = new();

    public CombinedFilterBuilder Intersect(Signal signal)
    {
        if (signal == null) throw new ArgumentNullException(nameof(signal));

        foreach (var filter in signal.Filters)
        {
            if (!string.IsNullOrWhiteSpace(filter.Filter))
                Intersect(filter.Filter);
        }

        return this;
    }

    public CombinedFilterBuilder Intersect(string filter)
    {
        // A null filter is ignored, but a whitespace-only one throws; Intersect(Signal) skips
        // blank filters before calling here.
        if (filter == null) return this;
        if (string.IsNullOrWhiteSpace(filter))
            throw new ArgumentOutOfRangeException(nameof(filter), "The filter should not be whitespace.");

        // Parse errors reach the user as SeqUserException carrying the parser's message.
        if (!UserExpressionSyntax.TryParseStrictFilter(filter, out var expression, out var error))
            throw new SeqUserException(error);

        return Intersect(expression);
    }

    public CombinedFilterBuilder Intersect(SeqExpression expression)
    {
        _elements.Write([expression]);
        return this;
    }

    public SeqExpression? Build()
    {
        if (_elements.WrittenCount == 0)
            return null;

        return Combine(_elements.WrittenSpan);
    }

    /// <summary>
    /// Example: five elements split 2|3, then 1|1 and 1|2, giving And(And(a,b), And(c, And(d,e)))
    /// with depth three.
    /// </summary>
    static SeqExpression Combine(scoped ReadOnlySpan<SeqExpression> slice)
    {
        if (slice.Length == 1)
            return slice[0];

        var midpoint = slice.Length / 2;
        return new SeqCallExpression(
            false,
            "And",
            Combine(slice[..midpoint]),
            Combine(slice[midpoint..]));
    }
}
