/*
 * Wildcard quantifier on an expression: unset, Some or Every.
 */
using Serilog.Data;
using Seq.Engine.Expressions.Tokenization;
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Indexes.Expressions;

namespace Seq.Engine.Expressions.Ast;

public enum SeqExpressionWildcard
{
    Undefined,
    Some,
    Every
}
