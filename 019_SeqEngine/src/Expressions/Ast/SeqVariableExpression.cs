/*
 * Node naming a variable; the name is nullable and stored exactly as passed.
 */
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqVariableExpression : SeqExpression
{
   public SeqVariableExpression(string? variableName) => VariableName = variableName;

   public string? VariableName { get; }
}
