/*
 * Base node type of the expression tree; it gives every node a debug dump and helpers that wrap
 * the node in common call nodes.
 */
using Seq.Engine.Expressions.Debugging;
using Seq.Engine.Expressions.Runtime;

namespace Seq.Engine.Expressions.Ast;

public abstract class SeqExpression
{
   public string DumpFormat => SeqExpressionDumpFormatter.Format(this);

   public override string ToString() => $"DEBUG: {DumpFormat}";

   /// <summary>
   /// Builds ElementAt(this, index), wrapping the raw index in a constant, so an Undefined index
   /// throws from that constructor.
   /// </summary>
   public SeqCallExpression OpElementAt(object index) =>
      new(false, "ElementAt", this, new SeqConstantExpression(index));

   public SeqCallExpression OpIsNull() => new(false, "_Seq_IsNull", this);

   public SeqCallExpression OpEqual(SeqExpression other, bool ignoreCase = false) =>
      new(ignoreCase, "Equal", this, other);
}
