/*
 * An immutable value that pairs a Guid with a filter plan predicate; both can be set only through
 * the constructor.
 */
using System;
using Seq.Engine.Expressions;

namespace Seq.Engine.Indexes;

public readonly struct IndexPredicate
{
    public IndexPredicate(Guid id, FilterPlanPredicate predicate)
    {
        Id        = id;
        Predicate = predicate;
    }

    public Guid Id { get; }

    public FilterPlanPredicate Predicate { get; }
}
