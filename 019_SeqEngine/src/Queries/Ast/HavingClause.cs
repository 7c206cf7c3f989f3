/*
 * The having clause: a required predicate expression, printed after `having`.
 */
using System;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Ast;

public class HavingClause
{
    public HavingClause(SeqExpression predicate)
    {
        Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
    }

    public string DumpFormat => "having " + Predicate.DumpFormat;

    public SeqExpression Predicate { get; }
}
