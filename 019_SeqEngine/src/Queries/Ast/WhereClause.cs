/*
 * The where clause: a required predicate expression, printed after `where`.
 */
using System;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Ast;

public class WhereClause
{
    public WhereClause(SeqExpression predicate)
    {
        Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
    }

    public string DumpFormat => "where " + Predicate.DumpFormat;

    public SeqExpression Predicate { get; }
}
