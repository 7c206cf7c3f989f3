using System;
using System.Collections.Generic;
using Flare.Expressions.Ast;

namespace Flare.Expressions;

/// <summary>
/// Operator names of the filter language; they are compared ignoring case. Names starting with
/// "_Seq_" are internal forms produced by parsing and rewriting.
/// </summary>
public static class ExpressionLanguage
{
    public static StringComparer OperatorComparer { get; } = StringComparer.OrdinalIgnoreCase;

    public static readonly HashSet<string> LogicalOperators = new(OperatorComparer)
    {
        "And",
        "Or",
        "Not"
    };

    /// <summary>
    /// Comparisons whose operands may carry a <c>[?]</c> or <c>[*]</c> wildcard.
    /// </summary>
    public static readonly HashSet<string> WildcardComparators = new(OperatorComparer)
    {
        "Has", "Contains", "StartsWith", "EndsWith", "IndexOf", "LastIndexOf",
        "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual",
        "_Seq_Like", "_Seq_NotLike", "_Seq_In", "_Seq_NotIn", "_Seq_IsNull", "_Seq_IsNotNull"
    };

    /// <summary>
    /// Operators that take any number of operands, folded into nested two-operand calls.
    /// </summary>
    public static readonly HashSet<string> VariadicOperators = new(OperatorComparer)
    {
        "And", "Or", "Coalesce", "Concat"
    };

    public static bool IsSameOperator(string op1, string op2)
    {
        if (op1 == null) throw new ArgumentNullException(nameof(op1));
        if (op2 == null) throw new ArgumentNullException(nameof(op2));
        return OperatorComparer.Equals(op1, op2);
    }

    /// <summary>
    /// For example, "StartsWith" becomes "_Seq_StartsWithIgnoreCase", and "_Seq_In" becomes
    /// "_Seq_InIgnoreCase".
    /// </summary>
    public static string ToRuntimeIgnoreCase(string operatorName) =>
        "_Seq_" + (operatorName.StartsWith("_Seq_", StringComparison.Ordinal) ? operatorName.Substring(5) : operatorName) + "IgnoreCase";

    /// <summary>
    /// For example, "Contains" becomes "_Seq_ContainsPattern", taking a regular expression.
    /// </summary>
    public static string ToRuntimePattern(string operatorName) => "_Seq_" + operatorName + "Pattern";

    /// <summary>
    /// For example, "Equal" becomes "_Seq_EqualScalar".
    /// </summary>
    public static string ToRuntimeScalar(string operatorName) => "_Seq_" + operatorName + "Scalar";

    /// <summary>
    /// <c>[?]</c> becomes "Some" and <c>[*]</c> becomes "Every".
    /// </summary>
    public static string ToRuntimeWildcardOperator(FlareExpressionWildcard wildcard) => wildcard.ToString();
}
