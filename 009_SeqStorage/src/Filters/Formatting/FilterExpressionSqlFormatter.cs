/*
 * Renders a filter expression tree as SQL-style query text. FormatAsSqlExpression first runs four
 * rewriting passes over the tree, then walks the result, sending each node type to its own
 * Transform overload. Call nodes are split by operand count into unary, binary and n-ary forms;
 * operators with no special form fall back to function-call syntax. Parenthesize wraps operand
 * calls in brackets except those listed in NotParenthesized, whose rendered text is already
 * self-delimiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Queries;

namespace Seq.Storage.Filters.Formatting
{
    internal class FilterExpressionSqlFormatter : FilterExpressionTransformer<string>
    {
        /// <summary>
        /// Maps operator names, compared with FilterLanguage.OperatorComparer, to infix tokens
        /// whose operands are parenthesized; "Or" is absent because its operands are written bare.
        /// </summary>
        static readonly Dictionary<string, string> SimpleBinaryOperators = new Dictionary<string, string>(FilterLanguage.OperatorComparer)
        {
            {"And", "and"},
            {"Equal", "="},
            {"NotEqual", "<>"},
            {"LessThanOrEqual", "<="},
            {"LessThan", "<"},
            {"GreaterThanOrEqual", ">="},
            {"GreaterThan", ">"},
            {"Add", "+"},
            {"Subtract", "-"},
            {"Multiply", "*"},
            {"Divide", "/"},
            {"Power", "^"},
            {"Modulo", "%"},
        };

        /// <summary>
        /// Operators whose output is a function call, an index or a prefix form, so they need no
        /// brackets when they appear as an operand.
        /// </summary>
        static readonly HashSet<string> NotParenthesized = new HashSet<string>(FilterLanguage.OperatorComparer)
        {
            "IndexOf",
            "IndexOfIgnoreCase", "_Seq_IndexOfIgnoreCase",
            "ElementAt", "Has",
            "Not", "Negate",
            "Now", "Arrived",
            "Coalesce",
            "TimeOfDay", "TimeSpan", "DateTime",
            "Round",
            "ToEventType", "ToHexString", "ToNumber", "ToIsoString",
        };

        public static string FormatAsSqlExpression(FilterExpression filterExpression)
        {
            var formatter = new FilterExpressionSqlFormatter();
            var expression = filterExpression;
            // The passes run in this order, each consuming the previous one's output, and the
            // formatter only sees the final rewritten tree.
            expression = FilterExpressionEventTypeComparison.Rewrite(expression);
            expression = FilterExpressionTextSemantics.Analyze(expression);
            expression = FilterExpressionSqlIsTransformer.Rewrite(expression);
            expression = FilterExpressionTextMatchingTransformer.Rewrite(expression);
            return formatter.Transform(expression);
        }

        protected override string Transform(FilterCallExpression lx)
        {
            // For example Not(x) goes to the unary path, Equal(a, b) to the binary path, and a
            // three-operand call to the n-ary path.
            if (lx.Operands.Length == 1)
                return TransformUnary(lx);

            if (lx.Operands.Length == 2)
                return TransformBinary(lx);

            return TransformNAry(lx);
        }

        string TransformNAry(FilterCallExpression lx)
        {
            // Operands are formatted recursively and joined with ", ", and the operator name is
            // written exactly as stored in the node.
            var formattedArguments = string.Join(", ", lx.Operands.Select(Transform));
            return string.Format("{0}({1})", lx.OperatorName, formattedArguments);
        }

        string TransformBinary(FilterCallExpression lx)
        {
            var left = lx.Operands[0];
            var right = lx.Operands[1];

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "Or"))
                return string.Format("{0} or {1}", Transform(left), Transform(right));

            string simple;
            if (SimpleBinaryOperators.TryGetValue(lx.OperatorName, out simple))
                return string.Format("{0} {1} {2}", Parenthesize(left), simple, Parenthesize(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "ElementAt"))
                return string.Format("{0}[{1}]", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_Like"))
                return string.Format("{0} like {1}", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_NotLike"))
                return string.Format("{0} not like {1}", Transform(left), Transform(right));

            // The right operand must be a constant string; its content is escaped for a LIKE
            // pattern and wrapped in % wildcards, so "abc" becomes like '%abc%'. The next four
            // cases differ only in where the wildcards go and whether "not" is used.
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_ContainsIgnoreCase"))
                return string.Format("{0} like '%{1}%'", Transform(left), SqlLanguage.EscapeLikeExpressionContent((string) ((FilterConstantExpression) right).ConstantValue));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_StartsWithIgnoreCase"))
                return string.Format("{0} like '{1}%'", Transform(left), SqlLanguage.EscapeLikeExpressionContent((string) ((FilterConstantExpression) right).ConstantValue));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_EndsWithIgnoreCase"))
                return string.Format("{0} like '%{1}'", Transform(left), SqlLanguage.EscapeLikeExpressionContent((string) ((FilterConstantExpression) right).ConstantValue));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_EqualIgnoreCase"))
                return string.Format("{0} like '{1}'", Transform(left), SqlLanguage.EscapeLikeExpressionContent((string) ((FilterConstantExpression) right).ConstantValue));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_NotEqualIgnoreCase"))
                return string.Format("{0} not like '{1}'", Transform(left), SqlLanguage.EscapeLikeExpressionContent((string) ((FilterConstantExpression) right).ConstantValue));

            // These internal operators are turned back into the user-facing function names or
            // comparison symbols.
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_IndexOfIgnoreCase"))
                return string.Format("IndexOfIgnoreCase({0}, {1})", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_ContainsPattern"))
                return string.Format("Contains({0}, {1})", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_StartsWithPattern"))
                return string.Format("StartsWith({0}, {1})", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_EndsWithPattern"))
                return string.Format("EndsWith({0}, {1})", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_EqualPattern"))
                return string.Format("{0} = {1}", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_NotEqualPattern"))
                return string.Format("{0} <> {1}", Transform(left), Transform(right));

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_IndexOfPattern"))
                return string.Format("IndexOf({0}, {1})", Transform(left), Transform(right));

            // Binary operators with no special form are written in function-call syntax.
            return TransformNAry(lx);
        }

        string TransformUnary(FilterCallExpression lx)
        {
            // Not and Negate are matched with an ordinal case-insensitive comparison rather than
            // FilterLanguage.IsSameOperator.
            if (lx.OperatorName.Equals("Not", StringComparison.OrdinalIgnoreCase))
                return string.Format("not {0}", Parenthesize(lx.Operands.Single()));

            if (lx.OperatorName.Equals("Negate", StringComparison.OrdinalIgnoreCase))
                return string.Format("-{0}", Parenthesize(lx.Operands.Single()));

            // Null checks use SQL's postfix "is null" and "is not null" forms.
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_IsNotNull"))
                return string.Format("{0} is not null", lx.Operands.Single());

            if (FilterLanguage.IsSameOperator(lx.OperatorName, "_Seq_IsNull"))
                return string.Format("{0} is null", lx.Operands.Single());

            return TransformNAry(lx);
        }

        string Parenthesize(FilterExpression expr)
        {
            var formatted = Transform(expr);
            var lx = expr as FilterCallExpression;
            // Non-call operands such as constants, properties and text are never bracketed.
            if (lx == null || NotParenthesized.Contains(lx.OperatorName))
                return formatted;
            return string.Format("({0})", formatted);
        }

        protected override string Transform(FilterConstantExpression cx)
        {
            var cs = cx.ConstantValue as string;
            // Strings go through SqlLanguage.EscapeString; every other constant uses its own
            // ToString.
            if (cs != null)
                return SqlLanguage.EscapeString(cs);

            return cx.ToString();
        }

        protected override string Transform(FilterHashExpression hx)
        {
            // The hash is written as eight lowercase hex digits, so a hash of 0x1A2B gives
            // "@EventType = 0x00001a2b".
            return string.Format("@EventType = 0x{0:x8}", hx.Hash);
        }

        protected override string Transform(FilterPropertyExpression px)
        {
            return px.ToString();
        }

        protected override string Transform(FilterSubpropertyExpression spx)
        {
            return string.Format("{0}.{1}", Transform(spx.Receiver), spx.PropertyName);
        }

        protected override string Transform(FilterTextExpression tx)
        {
            // Regular-expression text keeps its own representation; other text is quoted, with its
            // content escaped.
            if (tx.Matching == FilterTextMatching.RegularExpression ||
                tx.Matching == FilterTextMatching.RegularExpressionInsensitive)
            {
                return tx.ToString();
            }

            return string.Format("'{0}'", SqlLanguage.EscapeStringContent(tx.Text));
        }

        protected override string Transform(FilterLambdaExpression lmx)
        {
            // Lambda and parameter nodes have no SQL form, so meeting either throws
            // NotSupportedException.
            throw new NotSupportedException("Lambda expressions should not appear in user expression syntax.");
        }

        protected override string Transform(FilterParameterExpression prx)
        {
            throw new NotSupportedException("Parameter expressions should not appear in user expression syntax.");
        }

        protected override string Transform(FilterWildcardExpression wx)
        {
            return wx.ToString();
        }
    }
}
