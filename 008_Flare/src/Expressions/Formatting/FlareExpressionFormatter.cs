using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Formatting;

/// <summary>
/// Writes an expression back out in the filter language, fully parenthesized.
/// </summary>
public static class FlareExpressionFormatter
{
    static readonly Dictionary<string, string> Infix = new(ExpressionLanguage.OperatorComparer)
    {
        ["And"] = "and", ["Or"] = "or", ["Like"] = "like", ["NotLike"] = "not like",
        ["In"] = "in", ["NotIn"] = "not in",
        ["Equal"] = "=", ["NotEqual"] = "<>", ["LessThan"] = "<", ["LessThanOrEqual"] = "<=",
        ["GreaterThan"] = ">", ["GreaterThanOrEqual"] = ">=",
        ["Add"] = "+", ["Subtract"] = "-", ["Multiply"] = "*", ["Divide"] = "/", ["Modulo"] = "%", ["Power"] = "^"
    };

    public static string Format(FlareExpression expression)
    {
        var sb = new StringBuilder();
        Format(expression, sb);
        return sb.ToString();
    }

    static void Format(FlareExpression expression, StringBuilder sb)
    {
        switch (expression)
        {
            case FlareCallExpression call when call.Operands.Length == 2 && Infix.TryGetValue(call.OperatorName, out var op):
                sb.Append('(');
                Format(call.Operands[0], sb);
                sb.Append(' ').Append(op).Append(' ');
                Format(call.Operands[1], sb);
                sb.Append(')');
                if (call.IgnoreCase) sb.Append(" ci");
                break;
            case FlareCallExpression call when call.Operands.Length == 1 && ExpressionLanguage.IsSameOperator(call.OperatorName, "Not"):
                sb.Append("not ");
                Format(call.Operands[0], sb);
                break;
            case FlareCallExpression call:
                sb.Append(call.OperatorName).Append('(');
                FormatList(call.Operands, sb);
                sb.Append(')');
                if (call.IgnoreCase) sb.Append(" ci");
                break;
            case FlareConstantExpression constant:
                sb.Append(constant.Literal ?? FormatValue(constant.ConstantValue));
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
                sb.Append(text.Matching is FlareTextMatching.RegularExpression or FlareTextMatching.RegularExpressionInsensitive
                    ? "/" + text.Text.Replace("/", "\\/") + "/"
                    : "\"" + text.Text.Replace("\"", "\\\"") + "\"");
                break;
            case FlareParameterExpression parameter:
                sb.Append(parameter.ParameterName);
                break;
            case FlareVariableExpression variable:
                sb.Append(variable.VariableName);
                break;
            case FlareWildcardExpression wildcard:
                sb.Append(wildcard.Wildcard == FlareExpressionWildcard.Every ? "*" : "?");
                break;
            case FlareLambdaExpression lambda:
                sb.Append('|').Append(string.Join(", ", lambda.Parameters.Select(p => p.ParameterName))).Append("| ");
                Format(lambda.Body, sb);
                break;
            case FlareArrayExpression array:
                sb.Append('[');
                FormatList(array.Elements, sb);
                sb.Append(']');
                break;
            case FlareObjectExpression obj:
                sb.Append('{');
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
                sb.Append(string.Join(", ", block.Bindings.Select(b => b.Key + " = " + Format(b.Value))));
                sb.Append(" in ");
                Format(block.Body, sb);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(expression));
        }
    }

    static void FormatList(IEnumerable<FlareExpression> expressions, StringBuilder sb)
    {
        var first = true;
        foreach (var expression in expressions)
        {
            if (!first) sb.Append(", ");
            first = false;
            Format(expression, sb);
        }
    }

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
