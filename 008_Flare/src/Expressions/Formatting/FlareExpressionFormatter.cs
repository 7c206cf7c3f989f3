/*
 * Turns an expression tree back into filter-language text through one recursive switch over node
 * types, appending to a single StringBuilder created by the public entry point. Two-operand calls
 * with an infix spelling are wrapped in parentheses, so precedence never has to be worked out;
 * most other calls are written as Name(args). The dumpFormat flag travels down the whole recursion
 * and changes only how constants are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Formatting;

/// <summary>
/// Writes an expression back out in the filter language, fully parenthesized. The dump format
/// writes constants by value; otherwise they keep the literal text they were parsed from.
/// </summary>
public static class FlareExpressionFormatter
{
    /// <summary>
    /// Keys are runtime operator names, looked up ignoring case; only two-operand calls consult
    /// this table.
    /// </summary>
    static readonly Dictionary<string, string> Infix = new(ExpressionLanguage.OperatorComparer)
    {
        ["And"] = "and", ["Or"] = "or",
        ["_Seq_Like"] = "like", ["_Seq_NotLike"] = "not like", ["_Seq_In"] = "in", ["_Seq_NotIn"] = "not in",
        ["Equal"] = "=", ["NotEqual"] = "<>", ["LessThan"] = "<", ["LessThanOrEqual"] = "<=",
        ["GreaterThan"] = ">", ["GreaterThanOrEqual"] = ">=",
        ["Add"] = "+", ["Subtract"] = "-", ["Multiply"] = "*", ["Divide"] = "/", ["Modulo"] = "%", ["Power"] = "^"
    };

    /// <summary>
    /// Defaults to the dump format, which writes each constant from its value rather than its
    /// source text.
    /// </summary>
    public static string Format(FlareExpression expression, bool dumpFormat = true)
    {
        var sb = new StringBuilder();
        Format(expression, sb, dumpFormat);
        return sb.ToString();
    }

    /// <summary>
    /// The expression as a user would write it.
    /// </summary>
    public static string FormatExpression(FlareExpression expression) => Format(expression, dumpFormat: false);

    static void Format(FlareExpression expression, StringBuilder sb, bool dumpFormat)
    {
        // Shadows the outer method so every nested call passes the same dumpFormat without
        // repeating it.
        void Format(FlareExpression x, StringBuilder b) => FlareExpressionFormatter.Format(x, b, dumpFormat);

        switch (expression)
        {
            // For example, And(Equal(a, 1), b), with 1 a constant, becomes ((a = 1) and b); with
            // IgnoreCase set, " ci" follows the closing parenthesis.
            case FlareCallExpression call when call.Operands.Length == 2 && Infix.TryGetValue(call.OperatorName, out var op):
                sb.Append('(');
                Format(call.Operands[0], sb);
                sb.Append(' ').Append(op).Append(' ');
                Format(call.Operands[1], sb);
                sb.Append(')');
                if (call.IgnoreCase) sb.Append(" ci");
                break;
            // The null tests and not add no parentheses of their own; an infix operand inside them
            // still brings its own.
            case FlareCallExpression call when call.Operands.Length == 1 && ExpressionLanguage.IsSameOperator(call.OperatorName, "_Seq_IsNull"):
                Format(call.Operands[0], sb);
                sb.Append(" is null");
                break;
            case FlareCallExpression call when call.Operands.Length == 1 && ExpressionLanguage.IsSameOperator(call.OperatorName, "_Seq_IsNotNull"):
                Format(call.Operands[0], sb);
                sb.Append(" is not null");
                break;
            case FlareCallExpression call when call.Operands.Length == 1 && ExpressionLanguage.IsSameOperator(call.OperatorName, "Not"):
                sb.Append("not ");
                Format(call.Operands[0], sb);
                break;
            // Any other call, including an infix name with other than two operands, is written in
            // function form under its runtime name, e.g. Coalesce(a, b).
            case FlareCallExpression call:
                sb.Append(call.OperatorName).Append('(');
                FormatList(call.Operands, sb, dumpFormat);
                sb.Append(')');
                if (call.IgnoreCase) sb.Append(" ci");
                break;
            case FlareConstantExpression constant:
                // Outside the dump format the parsed literal wins, so a number typed as 1.50 comes
                // back as 1.50; when Literal is null the value goes through FormatValue.
                sb.Append(!dumpFormat && constant.Literal != null ? constant.Literal : FormatValue(constant.ConstantValue));
                break;
            case FlarePropertyExpression property:
                if (property.IsBuiltIn) sb.Append('@');
                sb.Append(property.PropertyName);
                break;
            case FlareSubpropertyExpression subproperty:
                Format(subproperty.Receiver, sb);
                sb.Append('.').Append(subproperty.PropertyName);
                break;
            case FlareTextExpression text:
                // Regular expressions escape only '/', and quoted text escapes backslash and
                // double quote; any other matching mode, such as an exact term, gets the @"..."
                // form.
                sb.Append(text.Matching switch
                {
                    FlareTextMatching.RegularExpression or FlareTextMatching.RegularExpressionInsensitive => "/" + text.Text.Replace("/", "\\/") + "/",
                    FlareTextMatching.Insensitive => "\"" + text.Text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
                    _ => "@\"" + text.Text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                });
                break;
            case FlareParameterExpression parameter:
                sb.Append(parameter.ParameterName);
                break;
            case FlareVariableExpression variable:
                sb.Append(variable.VariableName);
                break;
            case FlareWildcardExpression wildcard:
                // Only Every is told apart; any other wildcard value is written as '?'.
                sb.Append(wildcard.Wildcard == FlareExpressionWildcard.Every ? "*" : "?");
                break;
            case FlareLambdaExpression lambda:
                sb.Append('|').Append(string.Join(", ", lambda.Parameters.Select(p => p.ParameterName))).Append("| ");
                Format(lambda.Body, sb);
                break;
            case FlareArrayExpression array:
                sb.Append('[');
                FormatList(array.Elements, sb, dumpFormat);
                sb.Append(']');
                break;
            case FlareObjectExpression obj:
                sb.Append('{');
                // The flag suppresses the separator before the first member, so an empty object
                // gives {}.
                var first = true;
                foreach (var member in obj.Members)
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    Format(member.Key, sb);
                    sb.Append(": ");
                    Format(member.Value, sb);
                }
                sb.Append('}');
                break;
            case FlareBlockExpression block:
                sb.Append("let ");
                // Binding names are written as they are, and each value is formatted by a separate
                // call that carries the same dumpFormat.
                sb.Append(string.Join(", ", block.Bindings.Select(b => b.Key + " = " + FlareExpressionFormatter.Format(b.Value, dumpFormat))));
                sb.Append(" in ");
                Format(block.Body, sb);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(expression));
        }
    }

    /// <summary>
    /// Writes the items separated by ", "; an empty sequence writes nothing, giving f() or [].
    /// </summary>
    static void FormatList(IEnumerable<FlareExpression> expressions, StringBuilder sb, bool dumpFormat)
    {
        var first = true;
        foreach (var expression in expressions)
        {
            if (!first) sb.Append(", ");
            first = false;
            Format(expression, sb, dumpFormat);
        }
    }

    /// <summary>
    /// Strings are single-quoted with embedded quotes doubled, so it's becomes 'it''s'; formattable
    /// values such as decimals use the invariant culture, so 1.5 is never written as 1,5.
    /// </summary>
    static string FormatValue(object? value) => value switch
    {
        null => "null",
        true => "true",
        false => "false",
        string s => "'" + s.Replace("'", "''") + "'",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "null"
    };
}
