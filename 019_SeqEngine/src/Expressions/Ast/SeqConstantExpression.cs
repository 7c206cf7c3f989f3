/*
 * Holds a literal value in the expression tree, optionally alongside the literal text it came
 * from.
 */
using System;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;
using Seq.Engine.Expressions.Runtime;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqConstantExpression : SeqExpression
{
   public SeqConstantExpression(object? constantValue, string? literal = null)
   {
      // Undefined is refused as a constant, while null is accepted as an ordinary constant value.
      if (constantValue is Undefined)
         throw new ArgumentException($"{nameof(Undefined)} is not a valid constant.");

      ConstantValue = constantValue;
      Literal = literal;
   }

   public object? ConstantValue { get; }
   public string? Literal { get; }
}
