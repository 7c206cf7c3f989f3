/*
 * Pairs a filter expression with an optional index expression and a display description; the
 * signal filter builders leave any of the three null.
 */
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;

namespace Seq.Features.Filtering;

public readonly struct IndexedFilter(SeqExpression? filter, IndexExpression? indexExpression, string? description = null)
{
    public SeqExpression? Filter { get; } = filter;
    public IndexExpression? IndexExpression { get; } = indexExpression;
    public string? Description { get; } = description;
}
