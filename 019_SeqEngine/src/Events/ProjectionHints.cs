/*
 * Carries the parameters of a storage scan and the projected expressions it evaluates. Projection
 * bundles time bounds, traversal direction, optional start keys, index expression, filter plan,
 * columns, bookmarking interval, background flag and schema. ProjectionColumn and
 * ProjectionPredicate reject null expressions. A predicate can also record an exact event id it is
 * equivalent to.
 */
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Time;

namespace Seq.Engine.Events;

public struct Projection
{
    public DateTimeRangeBounds Bounds { get; set; }
    public TraversalDirection Direction { get; set; }
    public Flare.Key? StartFromKey { get; set; }
    public Flare.Key? StartAfterKey { get; set; }
    public IndexExpression? IndexExpression { get; set; }
    public FilterPlan? Filter { get; set; }
    public ProjectionColumn[] Columns { get; set; }
    public ulong? BookmarkingInterval { get; set; }
    public bool Background { get; set; }
    public StorageSchema Schema { get; set; }
}

public struct ProjectionColumn
{
    public SeqExpression Value { get; }

    public ProjectionColumn(SeqExpression value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }
}

public class ProjectionPredicate
{
    public SeqExpression Expression { get; }
    Guid? EquivalentExactId { get; }

    public ProjectionPredicate(SeqExpression expression, Guid? equivalentExactId)
    {
        Expression = expression ?? throw new ArgumentNullException(nameof(expression));
        EquivalentExactId = equivalentExactId;
    }

    /// <summary>
    /// Returns true with the stored id only when one was given; on false the out value carries no
    /// id.
    /// </summary>
    public bool IsExactIdMatch(out Guid equivalentExactId)
    {
        equivalentExactId = EquivalentExactId ?? Guid.Empty;
        return EquivalentExactId != null;
    }
}
