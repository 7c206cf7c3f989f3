using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Formatting;
using Flare.Expressions.Parser;
using Serilog;

namespace Flare.Migration.IndexerLiterals {
  class FlareExpressionLegacyIndexerLiteralTransformer : FlareExpressionIdentityTransformer {
    protected override FlareExpression Transform(FlarePropertyExpression px) {
      // An empty name would also pass the digit test, since All is true on an empty sequence.
      if (px.IsBuiltIn &&
          px.PropertyName.All(char.IsDigit)) {
        return new FlarePropertyExpression(px.PropertyName, false);
      }

      return base.Transform(px);
    }
  }

  /// <summary>
  /// Transforms expressions with built-in properties named by digits, such as <code>@0</code>,
  /// into ordinary property accesses, allowing the expression to be parsed by newer versions of Flare.
  /// </summary>
  public static class LegacyIndexerLiterals {
    /// <summary>
    /// Transforms expressions with built-in properties named by digits, such as <code>@0</code>,
    /// into ordinary property accesses, allowing the expression to be parsed by newer versions of Flare.
    /// </summary>
    public static bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression) {
      if (expression is null) {
        throw new ArgumentNullException(nameof(expression));
      }

      // Cheap textual pre-check: expressions with no @ followed by digits are not parsed at all
      // and report no change.
      var expressionContainsIndexer = new Regex("@[0-9]+");
      if (!expressionContainsIndexer.Match(expression).Success) {
        fixedExpression = null;
        return false;
      }

      // Unparseable input is logged and reported as unchanged rather than thrown, so one bad
      // expression does not stop a migration pass.
      if (!FlareExpressionParser.TryParseFilter(expression, out var ast, out var error)) {
        Log.Warning("Expression {Expression} could not be parsed for legacy indexer literal migration, {Error}", expression, error);
        fixedExpression = null;
        return false;
      }

      var transformer = new FlareExpressionLegacyIndexerLiteralTransformer();
      var transformedAst = transformer.Transform(ast);

      // Returns true whenever a parse succeeded and the text contained an indexer pattern, even if
      // the AST held no built-in digit property to rewrite.
      fixedExpression = FlareExpressionFormatter.Format(transformedAst, true);

      return true;
    }
  }
}
