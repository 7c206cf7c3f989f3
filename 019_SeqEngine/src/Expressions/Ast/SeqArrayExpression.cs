/*
 * An array literal node that holds its element expressions in order. A null array is rejected; the
 * elements themselves are not checked.
 */
using System;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqArrayExpression : SeqExpression
{
   public SeqArrayExpression(params SeqExpression[] elements) =>
      Elements = elements ?? throw new ArgumentNullException(nameof(elements));

   public SeqExpression[] Elements { get; }
}
