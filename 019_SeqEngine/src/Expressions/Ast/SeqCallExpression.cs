using System;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqCallExpression : SeqExpression
{
   /// <summary>
   /// IgnoreCase selects the case-insensitive form of the operator, as written with the `ci` modifier.
   /// </summary>
   public SeqCallExpression(bool ignoreCase, string operatorName, params SeqExpression[] operands)
   {
      IgnoreCase = ignoreCase;
      OperatorName = operatorName ?? throw new ArgumentNullException(nameof(operatorName));
      Operands = operands ?? throw new ArgumentNullException(nameof(operands));
   }

   public bool IgnoreCase { get; }
   public string OperatorName { get; }
   public SeqExpression[] Operands { get; }
}
