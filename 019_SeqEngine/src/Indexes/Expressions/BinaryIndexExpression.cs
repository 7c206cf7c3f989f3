using System.Text;

namespace Seq.Engine.Indexes.Expressions;

public sealed class BinaryIndexExpression : IndexExpression
{
	static readonly char[] OperatorSymbols = ['&', '|'];

	public IndexExpressionOperator Operator { get; }
	public IndexExpression Left { get; }
	public IndexExpression Right { get; }

	public BinaryIndexExpression(IndexExpressionOperator @operator, IndexExpression left, IndexExpression right)
	{
		Operator = @operator;
		Left = left;
		Right = right;
	}

	public override void ToString(StringBuilder sb)
	{
		Group(Left, sb);

		// Operator is used as an index into OperatorSymbols, so its numeric values must match that
		// order: 0 is '&', 1 is '|'.
		sb.Append(OperatorSymbols[(int)Operator]);
		
		Group(Right, sb);
	}

	void Group(IndexExpression subexpr, StringBuilder sb)
	{
		if (subexpr is ConcreteIndexExpression concreteSubexpr)
		{
			concreteSubexpr.ToString(sb);
			return;
		}

		// Only concrete and binary subexpressions are expected; any other subtype throws
		// InvalidCastException here.
		var binarySubexpr = (BinaryIndexExpression)subexpr;

		// Add parentheses if needed to preserve evaluation order.
		// Stupidly, we assume all users assume AND has higher precedence than OR, so we don't group in that case.
		if (binarySubexpr.Operator == Operator || Operator == IndexExpressionOperator.Union)
		{
			// No need to group.
			binarySubexpr.ToString(sb);
			return;
		}

		// Add grouping.
		sb.Append('(');
		binarySubexpr.ToString(sb);
		sb.Append(')');
	}
}
