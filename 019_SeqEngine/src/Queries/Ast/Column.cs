/*
 * A select-list column: a required value expression with an optional label. The label doubles as
 * the alias, so TryGetAlias succeeds only when a label is set. DumpFormat appends the label,
 * giving `V as L` for a value that dumps as V.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Ast;

public class Column : IAliasDefinition
{
    public Column(SeqExpression value, string? label = null)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
        Label = label;
    }

    public string DumpFormat
    {
        get
        {
            var s = Value.DumpFormat;
            if (Label != null) s += " as " + Label;
            return s;
        }
    }

    public bool TryGetAlias([NotNullWhen(true)] out string? alias, [NotNullWhen(true)] out SeqExpression? expression)
    {
        if (Label is not null)
        {
            alias = Label;
            expression = Value;
            return true;
        }
        alias = default;
        expression = default;
        return false;
    }

    public SeqExpression Value { get; }
    public string? Label { get; }
}
