using System.Text;

namespace Flare.Events.Indexes.Expressions
{
    /// <summary>
    /// Prints an intersection (&amp;) or union (|) of two index expressions, adding parentheses
    /// only where grouping changes the meaning.
    /// </summary>
    public sealed class BinaryIndexExpression : IndexExpression
    {
        private static readonly char[] OperatorSymbols = { '&', '|' };

        /// <summary>
        /// Gets the operator applied.
        /// </summary>
        public IndexExpressionOperator Operator { get; }

        /// <summary>
        /// Gets the left-hand operand.
        /// </summary>
        public IndexExpression Left { get; }

        /// <summary>
        /// Gets the right-hand operand.
        /// </summary>
        public IndexExpression Right { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryIndexExpression"/> class.
        /// </summary>
        public BinaryIndexExpression(IndexExpressionOperator @operator, IndexExpression left, IndexExpression right)
        {
            Operator = @operator;
            Left = left;
            Right = right;
        }

        /// <summary>
        /// Formats a human-readable string representing this filter.
        /// </summary>
        public override void ToString(StringBuilder sb)
        {
            Group(Left, sb);
            // The operator's numeric value indexes the symbol table, so the enum must stay in the
            // order intersection, then union.
            sb.Append(OperatorSymbols[(int)Operator]);
            Group(Right, sb);
        }

        private void Group(IndexExpression subexpr, StringBuilder sb)
        {
            if (subexpr is ConcreteIndexExpression)
            {
                subexpr.ToString(sb);
                return;
            }

            // Every operand that is not a concrete expression is taken to be binary; any other
            // type throws InvalidCastException.
            var binaryEx = (BinaryIndexExpression)subexpr;

            // An intersection nested inside a union prints without parentheses, as in "a&b|c". A
            // union inside an intersection is grouped, as in "a&(b|c)".
            if (binaryEx.Operator == Operator || Operator == IndexExpressionOperator.Union)
            {
                // union will evaluate in order, don't bother
                // same operator means it'll associate
                binaryEx.ToString(sb);
                return;
            }

            sb.Append('(');
            binaryEx.ToString(sb);
            sb.Append(')');
        }
    }
}
