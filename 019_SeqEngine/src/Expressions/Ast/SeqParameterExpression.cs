/*
 * Node naming a lambda parameter; the constructor accepts the name unchecked, so it may be null.
 */
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqParameterExpression : SeqExpression
{
   public SeqParameterExpression(string? parameterName) => ParameterName = parameterName;

   public string? ParameterName { get; }
}
