using System;
using System.Collections.Generic;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqBlockExpression : SeqExpression
{
   /// <summary>
   /// Each binding gives a parameter its value within the body; bindings are evaluated in order.
   /// </summary>
   public SeqBlockExpression(KeyValuePair<SeqParameterExpression, SeqExpression>[] bindings, SeqExpression body)
   {
      Bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
      Body = body ?? throw new ArgumentNullException(nameof(body));
   }

   public KeyValuePair<SeqParameterExpression, SeqExpression>[] Bindings { get; }
   public SeqExpression Body { get; }
}
