/*
 * A group-by item keyed on an expression, optionally case-insensitive and labelled. DumpFormat
 * wraps the value in parentheses before the ci marker, then adds the label. A value V with both
 * set prints as `(V) ci as L`.
 */
using System;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Ast;

public class ExpressionGrouping : Grouping
{
    public ExpressionGrouping(SeqExpression value, bool ignoreCase, string? label = null)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
        IgnoreCase = ignoreCase;
        Label = label;
    }

    public override string DumpFormat
    {
        get
        {
            var s = Value.DumpFormat;

            if (IgnoreCase)
                s = "(" + s + ") ci";

            if (Label != null)
                s += " as " + Label;
            return s;
        }
    }

    public SeqExpression Value { get; }
    public bool IgnoreCase { get; }
    public string? Label { get; }
}
