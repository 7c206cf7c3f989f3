/*
 * Formats an expression tree back into expression syntax, driven through Format, which can first
 * turn text searches into like calls for the stream schema and then runs the transformer over the
 * tree. Each Transform overload returns the text together with the precedence of its outermost
 * construct. Operand compares that precedence with the minimum its parent needs and adds
 * parentheses only when it falls short. Calls are matched by operator name and operand count
 * against binary, unary, null-test, conditional and member-access forms; anything else is written
 * as a function call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Expressions.Tokenization;

namespace Seq.Engine.Expressions.Formatting;

/// <summary>
/// Writes an expression tree back out as user expression syntax, the form that
/// <see cref="Parser.SeqExpressionParser"/> reads, adding parentheses only where precedence needs them.
/// </summary>
class SeqExpressionFormatter : SeqExpressionTransformer<(string Text, int Precedence)>
{
    /// <summary>
    /// Higher numbers bind tighter; Primary marks text that never needs parentheses, such as names,
    /// literals and calls.
    /// </summary>
    const int Disjunction = 1, Conjunction = 2, Negation = 3, Comparison = 4, Additive = 5, Multiplicative = 6, Power = 7, Unary = 8, Primary = 9;

    /// <summary>
    /// Keys are compared with ExpressionLanguage.OperatorComparer, so lookups follow its rules for
    /// operator names rather than ordinal equality.
    /// </summary>
    static readonly Dictionary<string, (string Symbol, int Precedence)> BinaryOperators = new(ExpressionLanguage.OperatorComparer)
    {
        [ExpressionLanguage.OpOr] = ("or", Disjunction),
        [ExpressionLanguage.OpAnd] = ("and", Conjunction),
        [ExpressionLanguage.OpEqual] = ("=", Comparison),
        [ExpressionLanguage.OpNotEqual] = ("<>", Comparison),
        [ExpressionLanguage.OpLessThan] = ("<", Comparison),
        [ExpressionLanguage.OpLessThanOrEqual] = ("<=", Comparison),
        [ExpressionLanguage.OpGreaterThan] = (">", Comparison),
        [ExpressionLanguage.OpGreaterThanOrEqual] = (">=", Comparison),
        [ExpressionLanguage.IntermediateOpSqlLike] = ("like", Comparison),
        [ExpressionLanguage.IntermediateOpSqlNotLike] = ("not like", Comparison),
        [ExpressionLanguage.IntermediateOpSqlIn] = ("in", Comparison),
        [ExpressionLanguage.IntermediateOpSqlNotIn] = ("not in", Comparison),
        [ExpressionLanguage.OpAdd] = ("+", Additive),
        [ExpressionLanguage.OpSubtract] = ("-", Additive),
        [ExpressionLanguage.OpMultiply] = ("*", Multiplicative),
        [ExpressionLanguage.OpDivide] = ("/", Multiplicative),
        [ExpressionLanguage.OpModulo] = ("%", Multiplicative),
        [ExpressionLanguage.OpPower] = ("^", Power),
    };

    /// <summary>
    /// Set once per instance, and read only when an internal operator reaches the function-call
    /// fallback.
    /// </summary>
    readonly bool _standalone;

    SeqExpressionFormatter(bool standalone)
    {
        _standalone = standalone;
    }

    /// <summary>
    /// With <paramref name="standalone"/> set, internal operators that have no syntax of their own
    /// are written under their internal names; otherwise they are rejected. For
    /// <see cref="StorageSchema.Stream"/>, text searches are written in the form that runs against the stream.
    /// </summary>
    public static string Format(SeqExpression expression, bool standalone = false, StorageSchema storageSchema = StorageSchema.None)
    {
        if (expression == null) throw new ArgumentNullException(nameof(expression));
        // The rewrite runs before formatting, so searches are written as like calls; e.g.
        // Insensitive text "err%" becomes a ci like against '%err%%%', since % and _ are doubled.
        if (storageSchema == StorageSchema.Stream) expression = ToStreamSearch(expression);
        return new SeqExpressionFormatter(standalone).Transform(expression).Text;
    }

    /// <summary>
    /// A text search, at the root or under and, or and not, becomes <c>@Message like '%text%'</c>.
    /// </summary>
    static SeqExpression ToStreamSearch(SeqExpression expression) => expression switch
    {
        SeqTextExpression { Matching: SeqTextMatching.Insensitive or SeqTextMatching.Exact } text => new SeqCallExpression(
            text.Matching == SeqTextMatching.Insensitive, ExpressionLanguage.IntermediateOpSqlLike, new SeqPropertyExpression(ExpressionLanguage.PropMessage, true),
            new SeqConstantExpression("%" + text.Text.Replace("%", "%%").Replace("_", "__") + "%")),
        SeqCallExpression call when ExpressionLanguage.LogicalOperators.Contains(call.OperatorName) =>
            new SeqCallExpression(call.IgnoreCase, call.OperatorName, call.Operands.Select(ToStreamSearch).ToArray()),
        _ => expression
    };

    /// <summary>
    /// Parentheses are added only when the child binds more loosely than required; e.g. an or
    /// inside an and (1 &lt; 2) is written as (a or b).
    /// </summary>
    string Operand(SeqExpression expression, int minimumPrecedence)
    {
        var (text, precedence) = Transform(expression);
        return precedence < minimumPrecedence ? $"({text})" : text;
    }

    protected override (string Text, int Precedence) Transform(SeqCallExpression call)
    {
        var ci = call.IgnoreCase ? " ci" : "";
        var operands = call.Operands;

        // The right operand needs one level more than the operator, which keeps left-associative
        // meaning: a - (b - c) keeps its parentheses, while (a - b) - c is written a - b - c. Any
        // ci suffix follows the whole binary expression.
        if (operands.Length == 2 && BinaryOperators.TryGetValue(call.OperatorName, out var binary))
            return ($"{Operand(operands[0], binary.Precedence)} {binary.Symbol} {Operand(operands[1], binary.Precedence + 1)}{ci}", binary.Precedence);

        if (operands.Length == 1 && call.OperatorName.IsSameOperator(ExpressionLanguage.OpNot))
            return ($"not {Operand(operands[0], Negation)}", Negation);

        if (operands.Length == 1 && call.OperatorName.IsSameOperator(ExpressionLanguage.OpNegate))
            return ($"-{Operand(operands[0], Unary)}", Unary);

        // The operand must bind at least as tightly as Additive, so a comparison inside is
        // parenthesized, e.g. (a = b) is null; the result ranks as a comparison.
        if (operands.Length == 1 && call.OperatorName.IsSameOperator(ExpressionLanguage.RuntimeOpIsNull))
            return ($"{Operand(operands[0], Additive)} is null", Comparison);

        if (operands.Length == 1 && call.OperatorName.IsSameOperator(ExpressionLanguage.RuntimeOpIsNotNull))
            return ($"{Operand(operands[0], Additive)} is not null", Comparison);

        // The arms are written without parentheses, but the whole conditional ranks as
        // Disjunction, so any parent that needs more wraps it.
        if (operands.Length == 3 && call.OperatorName.IsSameOperator(ExpressionLanguage.IntermediateOpIfThenElse))
            return ($"if {Transform(operands[0]).Text} then {Transform(operands[1]).Text} else {Transform(operands[2]).Text}", Disjunction);

        // Case-insensitive ElementAt calls fall through to the function-call form, since member
        // access has no place for ci.
        if (operands.Length == 2 && !call.IgnoreCase && call.OperatorName.IsSameOperator(ExpressionLanguage.OpElementAt))
        {
            var receiver = Operand(operands[0], Primary);
            return operands[1] switch
            {
                SeqConstantExpression { ConstantValue: string name } when IsIdentifier(name) => ($"{receiver}.{name}", Primary),
                SeqWildcardExpression { Wildcard: SeqExpressionWildcard.Some } => ($"{receiver}[?]", Primary),
                SeqWildcardExpression { Wildcard: SeqExpressionWildcard.Every } => ($"{receiver}[*]", Primary),
                var index => ($"{receiver}[{Transform(index).Text}]", Primary)
            };
        }

        // Only reached when no syntactic form above matched the call's operator and operand count.
        if (ExpressionLanguage.IsInternal(call.OperatorName) && !_standalone)
            throw new SeqSyntaxErrorException($"The operator `{call.OperatorName}` has no syntax of its own.");

        // Arguments are separated by commas, so they are formatted without precedence checks.
        return ($"{call.OperatorName}({string.Join(", ", operands.Select(o => Transform(o).Text))}){ci}", Primary);
    }

    protected override (string Text, int Precedence) Transform(SeqConstantExpression constant)
    {
        // A literal kept from parsing is written back exactly as the user wrote it.
        if (constant.Literal != null)
            return (constant.Literal, Primary);

        // A negative decimal ranks as Unary, so a position that needs Primary, such as a
        // member-access receiver, gets it in parentheses.
        return constant.ConstantValue switch
        {
            null => ("null", Primary),
            string s => (QuoteString(s), Primary),
            bool b => (b ? "true" : "false", Primary),
            Regex rx => ($"/{rx.ToString().Replace("/", "\\/")}/{((rx.Options & RegexOptions.IgnoreCase) != 0 ? " ci" : "")}", Primary),
            decimal d when d < 0 => (d.ToString(CultureInfo.InvariantCulture), Unary),
            IFormattable f => (f.ToString(null, CultureInfo.InvariantCulture), Primary),
            var other => throw new SeqSyntaxErrorException($"The constant `{other}` cannot be written as an expression.")
        };
    }

    protected override (string Text, int Precedence) Transform(SeqPropertyExpression property)
    {
        if (property.IsBuiltIn)
            return ("@" + property.PropertyName, Primary);

        // Names that are not plain identifiers, keywords included, are reached through @Properties.
        return IsIdentifier(property.PropertyName)
            ? (property.PropertyName, Primary)
            : ($"@{ExpressionLanguage.PropProperties}[{QuoteString(property.PropertyName)}]", Primary);
    }

    protected override (string Text, int Precedence) Transform(SeqTextExpression text)
    {
        // The last arm covers RegularExpressionInsensitive and any other matching value; a slash
        // inside a pattern is escaped as \/ so it does not end the literal.
        return text.Matching switch
        {
            SeqTextMatching.Insensitive => (QuoteText(text.Text), Primary),
            SeqTextMatching.Exact => ("@" + QuoteText(text.Text), Primary),
            SeqTextMatching.RegularExpression => ($"/{text.Text.Replace("/", "\\/")}/", Primary),
            _ => ($"/{text.Text.Replace("/", "\\/")}/ ci", Primary)
        };
    }

    protected override (string Text, int Precedence) Transform(SeqLambdaExpression lambda)
    {
        // Ranked as Disjunction so that a lambda used as a binary or unary operand is
        // parenthesized; as a call argument it is written bare.
        return ($"|{string.Join(", ", lambda.Parameters.Select(p => p.ParameterName))}| {Transform(lambda.Body).Text}", Disjunction);
    }

    protected override (string Text, int Precedence) Transform(SeqBlockExpression block)
    {
        throw new SeqSyntaxErrorException("Blocks have no expression syntax.");
    }

    protected override (string Text, int Precedence) Transform(SeqParameterExpression parameter)
    {
        // A parameter with no name is written as empty text.
        return (parameter.ParameterName ?? "", Primary);
    }

    protected override (string Text, int Precedence) Transform(SeqWildcardExpression wildcard)
    {
        return (wildcard.Wildcard == SeqExpressionWildcard.Some ? "?" : "*", Primary);
    }

    protected override (string Text, int Precedence) Transform(SeqArrayExpression array)
    {
        return ($"[{string.Join(", ", array.Elements.Select(e => Transform(e).Text))}]", Primary);
    }

    protected override (string Text, int Precedence) Transform(SeqObjectExpression objx)
    {
        // Keys that are identifiers are written bare; any other key is formatted as an expression,
        // e.g. a quoted string.
        var members = objx.Members.Select(m =>
            (m.Key is SeqConstantExpression { ConstantValue: string key } && IsIdentifier(key) ? key : Transform(m.Key).Text) +
            ": " + Transform(m.Value).Text);
        return ($"{{{string.Join(", ", members)}}}", Primary);
    }

    protected override (string Text, int Precedence) Transform(SeqVariableExpression variable)
    {
        return (variable.VariableName ?? "", Primary);
    }

    static bool IsIdentifier(string name)
    {
        // Requires a non-empty name starting with a letter or underscore and holding only letters,
        // digits and underscores, and rejects tokenizer or SQL keywords in any case; e.g. "_a1"
        // passes, "1a" and "a-b" fail.
        return name is [var first, ..] &&
               (char.IsLetter(first) || first == '_') &&
               name.All(ch => char.IsLetterOrDigit(ch) || ch == '_') &&
               !SeqTokenizer.Keywords.Concat(SeqTokenizer.SqlKeywords).Any(k => k.Text.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Embedded quotes are doubled, e.g. it's becomes 'it''s'.
    /// </summary>
    static string QuoteString(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// Backslash, double quote, newline, carriage return and tab are written as backslash escapes;
    /// all other characters pass through unchanged.
    /// </summary>
    static string QuoteText(string s)
    {
        var quoted = new StringBuilder("\"");
        foreach (var ch in s)
        {
            quoted.Append(ch switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ => ch.ToString()
            });
        }

        return quoted.Append('"').ToString();
    }
}
