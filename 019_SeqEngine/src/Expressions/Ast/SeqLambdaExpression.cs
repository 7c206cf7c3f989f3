/*
 * Node for an anonymous function, holding its parameter nodes and the body expression that refers
 * to them.
 */
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqLambdaExpression : SeqExpression
{
   public SeqLambdaExpression(SeqParameterExpression[] parameters, SeqExpression body)
   {
      Parameters = parameters;
      Body = body;
   }

   public SeqParameterExpression[] Parameters { get; }
   public SeqExpression Body { get; }
}
