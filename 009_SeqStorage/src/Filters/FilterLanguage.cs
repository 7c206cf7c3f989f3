using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters
{
    /// <summary>
    /// Operator names of the filter language; names are compared without regard to case.
    /// </summary>
    static class FilterLanguage
    {
        public static StringComparer OperatorComparer { get; } = StringComparer.OrdinalIgnoreCase;

        public static readonly HashSet<string> LogicalOperators = new HashSet<string>(OperatorComparer)
        {
            "And",
            "Or",
            "Not"
        };

        /// <summary>
        /// Comparisons whose operands may hold an element-at wildcard, such as Items[?] == 1.
        /// </summary>
        public static readonly HashSet<string> WildcardComparators = new HashSet<string>(OperatorComparer)
        {
            "Has",
            "Contains",
            "StartsWith",
            "EndsWith",
            "Equal",
            "NotEqual",
            "LessThan",
            "LessThanOrEqual",
            "GreaterThan",
            "GreaterThanOrEqual",
            "_Seq_Like",
            "_Seq_NotLike",
            "_Seq_Is",
            "_Seq_IsNull",
            "_Seq_IsNotNull"
        };

        public static readonly HashSet<string> UserSyntaxRootOperators = new HashSet<string>(
            LogicalOperators.Concat(WildcardComparators), OperatorComparer);

        public static bool IsSameOperator(string op1, string op2)
        {
            if (op1 == null) throw new ArgumentNullException(nameof(op1));
            if (op2 == null) throw new ArgumentNullException(nameof(op2));
            return OperatorComparer.Equals(op1, op2);
        }

        /// <summary>
        /// For example, "Contains" becomes "_Seq_ContainsPattern".
        /// </summary>
        public static string ToRuntimePattern(string publicOperatorName)
        {
            return "_Seq_" + publicOperatorName + "Pattern";
        }

        /// <summary>
        /// For example, "Equal" becomes "_Seq_EqualIgnoreCase".
        /// </summary>
        public static string ToRuntimeIgnoreCase(string publicOperatorName)
        {
            return "_Seq_" + publicOperatorName + "IgnoreCase";
        }

        public static string ToRuntimeWildcardOperator(FilterWildcard wildcard)
        {
            return "_Seq_" + wildcard;
        }

        /// <summary>
        /// True when op is the public operator, or its ignore-case or pattern runtime form.
        /// </summary>
        public static bool IsRuntimeVariant(string publicOperatorName, string op)
        {
            return IsSameOperator(publicOperatorName, op) ||
                   IsSameOperator(ToRuntimeIgnoreCase(publicOperatorName), op) ||
                   IsSameOperator(ToRuntimePattern(publicOperatorName), op);
        }
    }
}
