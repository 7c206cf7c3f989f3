/*
 * Represents a two-operand index expression and writes it as text. Each operand goes through
 * Group, which leaves out parentheses around a nested binary operand when it shares this node's
 * operator or when this node is a union.
 */
using System.Text;
using Flare.Events.Indexes.Expressions;

namespace Flare.Indexes.Expressions {
  public sealed class BinaryIndexExpression : IndexExpression {
    public IndexExpressionOperator Operator { get; }
    public IndexExpression Left { get; }
    public IndexExpression Right { get; }

    public BinaryIndexExpression(IndexExpressionOperator @operator, IndexExpression left, IndexExpression right) {
      Operator = @operator;
      Left = left;
      Right = right;
    }

    public override void ToString(StringBuilder sb) {
      Group(Left, sb);
      // The operator's integer value indexes OperatorSymbols, so the enum order must match the
      // array: position 0 is '&', position 1 is '|'.
      sb.Append(OperatorSymbols[(int)Operator]);
      Group(Right, sb);
    }

    private void Group(IndexExpression subexpr, StringBuilder sb) {
      if (subexpr is ConcreteIndexExpression left) {
        left.ToString(sb);
        return;
      }

      // Any operand that is not concrete is cast here, so another IndexExpression subclass would
      // throw InvalidCastException.
      var right = (BinaryIndexExpression)subexpr;
      if (right.Operator == Operator || Operator == IndexExpressionOperator.Union) {
        right.ToString(sb);
        return;
      }

      sb.Append('(');
      right.ToString(sb);
      sb.Append(')');
    }

    private static readonly char[] OperatorSymbols = {
      // Intersect
      '&',
      // Union
      '|'
    };
  }
}
