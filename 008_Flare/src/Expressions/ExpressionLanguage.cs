using System;
using System.Collections.Generic;

namespace Flare.Expressions;

/// <summary>
/// Operator names of the filter language; they are compared ignoring case.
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

    public static bool IsSameOperator(string op1, string op2)
    {
        if (op1 == null) throw new ArgumentNullException(nameof(op1));
        if (op2 == null) throw new ArgumentNullException(nameof(op2));
        return OperatorComparer.Equals(op1, op2);
    }

    /// <summary>
    /// For example, "StartsWith" becomes "StartsWithIgnoreCase".
    /// </summary>
    public static string ToRuntimeIgnoreCase(string operatorName) => operatorName + "IgnoreCase";
}
