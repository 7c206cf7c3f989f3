/*
 * One order-by item: a required value, an optional direction and a case-insensitive flag.
 * DumpFormat prints the value as `(V) ci` when the flag is set. It then adds ` asc` for Ascending,
 * ` desc` for any other direction, and nothing when the direction is null.
 */
using System;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Ast;

public class Ordering
{
    public Ordering(SeqExpression value, OrderingDirection? direction, bool ignoreCase)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
        Direction = direction;
        IgnoreCase = ignoreCase;
    }

    public string DumpFormat
    {
        get
        {
            var s = Value.DumpFormat;

            if (IgnoreCase)
                s = "(" + s + ") ci";

            if (Direction != null)
                s += Direction == OrderingDirection.Ascending ? " asc" : " desc";
            return s;
        }
    }

    public SeqExpression Value { get; }
    public OrderingDirection? Direction { get; }
    public bool IgnoreCase { get; }
}
