/*
 * Object-literal node whose members each pair a key expression with a value expression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqObjectExpression : SeqExpression
{
   /// <summary>
   /// A null array throws; an empty array is accepted.
   /// </summary>
   public SeqObjectExpression(KeyValuePair<SeqExpression, SeqExpression>[] members) =>
      Members = members ?? throw new ArgumentNullException(nameof(members));

   public KeyValuePair<SeqExpression, SeqExpression>[] Members { get; }
}
