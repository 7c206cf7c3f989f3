/*
 * Optionally supplies an alias name together with the expression it names.
 */
using Seq.Engine.Expressions.Ast;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Engine.Expressions.Analysis;

interface IAliasDefinition
{
    bool TryGetAlias([NotNullWhen(true)]out string? alias, [NotNullWhen(true)]out SeqExpression? expression);
}
