/*
 * Node for a free-text search, holding the text to look for, which is never null, and how it
 * should be matched.
 */
using System;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqTextExpression : SeqExpression
{
   public SeqTextExpression(string text, SeqTextMatching matching)
   {
      Text = text ?? throw new ArgumentNullException(nameof(text));
      Matching = matching;
   }

   public string Text { get; }
   public SeqTextMatching Matching { get; }
}
