/*
 * Produces a one-line debugging string for an expression tree. It switches on the node type and
 * recurses through operands, lambda parameters and bodies, block bindings, array elements and
 * object members.
 */
using System;
using System.Globalization;
using System.Linq;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Debugging;

/// <summary>
/// Writes an expression tree as a compact prefix form for debugger displays; it is not query text.
/// </summary>
static class SeqExpressionDumpFormatter
{
   public static string Format(SeqExpression expression)
   {
      // Arms are tried in order. A constant with non-null Literal text prints that text; otherwise
      // null prints as null, strings are single-quoted with inner quotes doubled, booleans print
      // in lower case, and formattable values use the invariant culture. For example, an
      // ignore-case call named Equal over property x and the string it's prints as Equal/ci(x,
      // 'it''s'). Any other node type throws ArgumentOutOfRangeException.
      return expression switch
      {
         SeqCallExpression call => $"{call.OperatorName}{(call.IgnoreCase ? "/ci" : "")}({string.Join(", ", call.Operands.Select(Format))})",
         SeqConstantExpression { Literal: { } literal } => literal,
         SeqConstantExpression { ConstantValue: null } => "null",
         SeqConstantExpression { ConstantValue: string s } => $"'{s.Replace("'", "''")}'",
         SeqConstantExpression { ConstantValue: bool b } => b ? "true" : "false",
         SeqConstantExpression { ConstantValue: IFormattable f } => f.ToString(null, CultureInfo.InvariantCulture),
         SeqConstantExpression constant => $"{constant.ConstantValue}",
         SeqPropertyExpression property => property.IsBuiltIn ? "@" + property.PropertyName : property.PropertyName,
         SeqTextExpression text => $"\"{text.Text}\"/{text.Matching}",
         SeqLambdaExpression lambda => $"|{string.Join(", ", lambda.Parameters.Select(Format))}| {Format(lambda.Body)}",
         SeqBlockExpression block => $"with({string.Join(", ", block.Bindings.Select(b => $"{Format(b.Key)} = {Format(b.Value)}"))}) {Format(block.Body)}",
         SeqParameterExpression parameter => $"${parameter.ParameterName}",
         SeqWildcardExpression wildcard => $"{wildcard.Wildcard}",
         SeqArrayExpression array => $"[{string.Join(", ", array.Elements.Select(Format))}]",
         SeqObjectExpression objx => $"{{{string.Join(", ", objx.Members.Select(m => $"{Format(m.Key)}: {Format(m.Value)}"))}}}",
         SeqVariableExpression variable => $"#{variable.VariableName}",
         _ => throw new ArgumentOutOfRangeException(nameof(expression))
      };
   }
}
