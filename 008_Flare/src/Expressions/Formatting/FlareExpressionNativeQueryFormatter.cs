/*
 * Translates a rewritten expression tree into the native query language through a recursive switch
 * that appends to one StringBuilder. Properties become member accesses on this(), ElementAt calls
 * become .name or [index] accessors, two-operand operators in the Infix table are parenthesized,
 * and other calls become lower-cased function calls. Constants are written by value only, and any
 * node or value type without a native form throws FlareFilterCompilationException, so no string is
 * returned for that tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;

namespace Flare.Expressions.Formatting;

/// <summary>
/// Writes a rewritten expression as an expression of the native storage engine's query language:
/// the event is <c>this()</c>, its timestamp <c>timestamp(id())</c> and its arrival order
/// <c>sequence(id())</c>; other built-ins and user properties are members of the event.
/// </summary>
public static class FlareExpressionNativeQueryFormatter
{
    /// <summary>
    /// Unlike the user-facing formatter, this table gives the scalar forms of Equal and NotEqual
    /// the plain symbols, and writes _Seq_In as in.
    /// </summary>
    static readonly Dictionary<string, string> Infix = new(ExpressionLanguage.OperatorComparer)
    {
        ["And"] = "and", ["Or"] = "or",
        ["Equal"] = "=", ["_Seq_EqualScalar"] = "=", ["NotEqual"] = "<>", ["_Seq_NotEqualScalar"] = "<>",
        ["LessThan"] = "<", ["LessThanOrEqual"] = "<=", ["GreaterThan"] = ">", ["GreaterThanOrEqual"] = ">=",
        ["Add"] = "+", ["Subtract"] = "-", ["Multiply"] = "*", ["Divide"] = "/", ["Modulo"] = "%", ["Power"] = "^",
        ["_Seq_In"] = "in"
    };

    /// <summary>
    /// Built-ins with a dedicated native form. This dictionary uses the default comparer, so names
    /// match case-sensitively, and any other built-in falls through to the member-access case.
    /// </summary>
    static readonly Dictionary<string, string> BuiltIns = new()
    {
        ["Data"] = "this()",
        ["Document"] = "this()",
        ["Timestamp"] = "timestamp(id())",
        ["Arrived"] = "sequence(id())",
        ["Id"] = "id()"
    };

    /// <summary>
    /// A name matching this is written as .name; anything else, including a name starting with '@'
    /// or containing a space, becomes a quoted index.
    /// </summary>
    static readonly Regex Identifier = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    public static string FormatAsNativeQueryExpression(this FlareExpression expression)
    {
        var sb = new StringBuilder();
        // Null is rejected up front; a failure deeper in the tree throws before any text is
        // returned.
        Format(expression ?? throw new ArgumentNullException(nameof(expression)), sb);
        return sb.ToString();
    }

    static void Format(FlareExpression expression, StringBuilder sb)
    {
        switch (expression)
        {
            case FlareConstantExpression constant:
                FormatValue(constant.ConstantValue, sb);
                break;
            // For example, @Timestamp becomes timestamp(id()); Data and Document both map to
            // this() itself.
            case FlarePropertyExpression { IsBuiltIn: true } builtIn when BuiltIns.TryGetValue(builtIn.PropertyName, out var native):
                sb.Append(native);
                break;
            case FlarePropertyExpression property:
                sb.Append("this()");
                // A user property Name becomes this().Name; an unmapped built-in such as Level
                // keeps its '@', fails the identifier test and becomes this()['@Level'].
                FormatMember(property.IsBuiltIn ? "@" + property.PropertyName : property.PropertyName, sb);
                break;
            // Must precede the generic call case, or ElementAt would be written as a function
            // call. A constant string key becomes a member and any other key an index:
            // ElementAt(x, 'b') gives x.b, and ElementAt(x, 0) gives x[0].
            case FlareCallExpression { OperatorName: var op, Operands.Length: 2 } call when ExpressionLanguage.IsSameOperator(op, "ElementAt"):
                Format(call.Operands[0], sb);
                if (call.Operands[1] is FlareConstantExpression { ConstantValue: string name })
                    FormatMember(name, sb);
                else
                {
                    sb.Append('[');
                    Format(call.Operands[1], sb);
                    sb.Append(']');
                }
                break;
            // For example, Equal(Name, 'x') becomes (this().Name = 'x').
            case FlareCallExpression { Operands.Length: 2 } call when Infix.TryGetValue(call.OperatorName, out var symbol):
                sb.Append('(');
                Format(call.Operands[0], sb);
                sb.Append(' ').Append(symbol).Append(' ');
                Format(call.Operands[1], sb);
                sb.Append(')');
                break;
            // The operand is always parenthesized after not, even when it is a single name.
            case FlareCallExpression { Operands.Length: 1 } call when ExpressionLanguage.IsSameOperator(call.OperatorName, "Not"):
                sb.Append("not (");
                Format(call.Operands[0], sb);
                sb.Append(')');
                break;
            case FlareCallExpression call:
                // Operator names are lower-cased and arguments joined by commas without spaces, so
                // Coalesce(a, b) becomes coalesce(this().a,this().b).
                sb.Append(call.OperatorName.ToLowerInvariant()).Append('(');
                for (var i = 0; i < call.Operands.Length; ++i)
                {
                    if (i != 0) sb.Append(',');
                    Format(call.Operands[i], sb);
                }
                sb.Append(')');
                break;
            case FlareArrayExpression array:
                sb.Append('[');
                for (var i = 0; i < array.Elements.Length; ++i)
                {
                    if (i != 0) sb.Append(',');
                    Format(array.Elements[i], sb);
                }
                sb.Append(']');
                break;
            case FlareParameterExpression parameter:
                sb.Append(parameter.ParameterName);
                break;
            case FlareLambdaExpression lambda:
                sb.Append('|').Append(string.Join(",", lambda.Parameters.Select(p => p.ParameterName))).Append("| ");
                Format(lambda.Body, sb);
                break;
            default:
                // Node types without a case above, such as text, variable, subproperty, object and
                // block expressions, have no native form.
                throw new FlareFilterCompilationException($"The expression `{expression}` has no native query form.");
        }
    }

    static void FormatMember(string name, StringBuilder sb)
    {
        // For example, Name is written .Name, while 'first name' is written ['first name'].
        if (Identifier.IsMatch(name))
            sb.Append('.').Append(name);
        else
        {
            sb.Append('[');
            FormatValue(name, sb);
            sb.Append(']');
        }
    }

    /// <summary>
    /// Handles only the listed value types and throws for every other one, such as a double.
    /// </summary>
    static void FormatValue(object? value, StringBuilder sb)
    {
        switch (value)
        {
            case null: sb.Append("null"); break;
            case true: sb.Append("true"); break;
            case false: sb.Append("false"); break;
            // Single quotes inside are doubled, the same escaping used for regular expression
            // patterns below.
            case string s: sb.Append('\'').Append(s.Replace("'", "''")).Append('\''); break;
            // The invariant culture keeps the decimal separator a '.', whatever the current
            // culture.
            case decimal d: sb.Append(d.ToString(CultureInfo.InvariantCulture)); break;
            case Regex re: sb.Append('\'').Append(re.ToString().Replace("'", "''")).Append('\''); break;
            // Arrays are written recursively, so nested arrays and string elements keep their own
            // brackets and quoting.
            case object?[] items:
                sb.Append('[');
                for (var i = 0; i < items.Length; ++i)
                {
                    if (i != 0) sb.Append(',');
                    FormatValue(items[i], sb);
                }
                sb.Append(']');
                break;
            default:
                throw new FlareFilterCompilationException($"The value `{value}` has no native query form.");
        }
    }
}
