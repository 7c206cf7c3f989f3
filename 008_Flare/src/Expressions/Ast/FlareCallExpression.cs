/*
 * Immutable call node that holds an operator name, an operand array and the ci flag; the shorter
 * constructor sets IgnoreCase to false. Equivalence compares names through
 * ExpressionLanguage.IsSameOperator, while the ci flag and each operand must match exactly.
 */
using System;

namespace Flare.Expressions.Ast
{
    /// <summary>
    /// A call of a named operator or function, such as <c>A = 1</c> (<c>Equal</c>) or
    /// <c>StartsWith(A, 'x') ci</c>.
    /// </summary>
    public class FlareCallExpression : FlareExpression
    {
        public FlareCallExpression(bool ignoreCase, string operatorName, params FlareExpression[] operands)
        {
            IgnoreCase = ignoreCase;
            OperatorName = operatorName ?? throw new ArgumentNullException(nameof(operatorName));
            Operands = operands ?? throw new ArgumentNullException(nameof(operands));
        }

        public FlareCallExpression(string operatorName, params FlareExpression[] operands)
            : this(false, operatorName, operands)
        {
        }

        public bool IgnoreCase { get; }
        public string OperatorName { get; }
        public FlareExpression[] Operands { get; }

        /// <summary>
        /// Calls that differ only in ci are not equivalent.
        /// </summary>
        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareCallExpression call &&
            call.IgnoreCase == IgnoreCase &&
            ExpressionLanguage.IsSameOperator(call.OperatorName, OperatorName) &&
            AreEquivalent(call.Operands, Operands);
    }
}
