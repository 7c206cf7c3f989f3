/*
 * A tree node that joins two signal sub-expressions with an operator. Equality, hashing, reference
 * lookup and reference removal all recurse into both operands, and the tree is never mutated.
 * Removing a reference rebuilds only what survives, while ToString renders an infix form with
 * nested groups parenthesized.
 */
using Newtonsoft.Json;

namespace Seq.Data.Signals.Expressions;

public sealed class BinarySignalExpression : SignalExpression
{
    public BinarySignalExpression(SignalExpressionOperator @operator, SignalExpression left, SignalExpression right)
    {
        Operator = @operator;
        Left = left;
        Right = right;
    }

    public SignalExpressionOperator Operator { get; }
    public SignalExpression         Left     { get; }
    public SignalExpression         Right    { get; }

    /// <summary>
    /// Equality is structural and order-sensitive, so `a` Intersect `b` does not equal `b`
    /// Intersect `a`.
    /// </summary>
    public override bool Equals(SignalExpression other)
    {
        return other is BinarySignalExpression bse
            && Operator == bse.Operator
            && Left.Equals(bse.Left)
            && Right.Equals(bse.Right);
    }
    public override int GetHashCode() => HashCode.Combine(Left.GetHashCode(), Right.GetHashCode(), Operator.GetHashCode());
    public override bool References(string signalId) => Left.References(signalId) || Right.References(signalId);

    [JsonIgnore]
    public override IEnumerable<string> ReferencedSignalIds => Left.ReferencedSignalIds.Concat(Right.ReferencedSignalIds);

    /// <summary>
    /// Returns a fresh node when both sides survive. When one side drops out, the remaining side
    /// replaces this node: removing "a" from `a` Intersect `b` gives `b`. When both drop out, the
    /// result is null.
    /// </summary>
    public override SignalExpression WithoutReference(string signalId)
    {
        var lhs = Left.WithoutReference(signalId);
        var rhs = Right.WithoutReference(signalId);

        return lhs != null && rhs != null ? new BinarySignalExpression(Operator, lhs, rhs) : lhs ?? rhs;
    }

    public override string ToString() => $"{DelimitExpressionGroup(Left)} {Operator} {DelimitExpressionGroup(Right)}";

    /// <summary>
    /// Leaves bare ids unwrapped and parenthesizes nested nodes. For example, `a` Union (`b`
    /// Intersect `c`) keeps the grouping visible.
    /// </summary>
    static string DelimitExpressionGroup(SignalExpression expr)
    {
        return expr is ConcreteSignalExpression ? expr.ToString() : $"({expr})";
    }
}
