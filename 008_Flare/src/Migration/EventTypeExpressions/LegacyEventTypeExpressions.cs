using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Formatting;
using Flare.Expressions.Parser;
using Serilog;

namespace Flare.Migration.EventTypeExpressions {
  class FlareExpressionLegacyEventTypeExpressionTransformer : FlareExpressionIdentityTransformer {
    protected override FlareExpression Transform(FlareVariableExpression variable) {
      uint eventType;
      // Requires at least one character after the dollar sign, so a lone $ is left for the base
      // transform.
      if (variable.VariableName.Length >= 2 && variable.VariableName.StartsWith('$')) {
        var typeIdStr = variable.VariableName;
        // Parsed as unsigned 32-bit hex; more than eight hex digits overflow and the variable is
        // left as it was.
        if (uint.TryParse(typeIdStr.Substring(1, typeIdStr.Length-1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out eventType)) {
          return new FlareCallExpression(false, "Equal", new FlareExpression[] {
            new FlarePropertyExpression("EventType", true),
            new FlareConstantExpression((decimal)eventType, null)
          });
        }
      }
      
      return base.Transform(variable);
    }
  }

  /// <summary>
  /// Transforms expressions with event type variables (<code>$</code> followed by a hexadecimal event type) into explicit equality.
  /// For example, transform <code>$A1E77000</code> into a comparison of <code>EventType</code> with that numeric value, allowing
  /// the expression to be parsed by newer versions of Flare.
  /// </summary>
  public static class LegacyEventTypeExpressions {
    /// <summary>
    /// Transforms expressions with event type variables (<code>$</code> followed by a hexadecimal event type) into explicit equality.
    /// For example, transform <code>$A1E77000</code> into a comparison of <code>EventType</code> with that numeric value, allowing
    /// the expression to be parsed by newer versions of Flare.
    /// </summary>
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression) {
      if (expression is null) {
        throw new ArgumentNullException(nameof(expression));
      }

      // A quick check for a dollar sign avoids parsing expressions that cannot hold an event type
      // variable.
      if (!expression.Contains('$', StringComparison.OrdinalIgnoreCase)) {
        // Short-circuit whole expressions which don't contain dollarsign
        fixedExpression = null;
        return false;
      }

      // Parse failures are logged and reported as unchanged, not thrown.
      if (!FlareExpressionParser.TryParseFilter(expression, out var ast, out var error)) {
        Log.Warning("Expression {Expression} could not be parsed for legacy event type expression migration, {Error}", expression, error);
        fixedExpression = null;
        return false;
      }

      var transformer = new FlareExpressionLegacyEventTypeExpressionTransformer();
      var transformedAst = transformer.Transform(ast);

      // Returns true after any successful parse of text with a dollar sign, whether or not a
      // variable was rewritten.
      fixedExpression = FlareExpressionFormatter.Format(transformedAst, true);

      return true;
    }
  }
}
