/*
 * Collects the printed form of each string constant or text expression that stands alone as a
 * predicate. Such a value counts as standalone when it is the whole expression or a direct operand
 * of a logical operator. An empty result means none were found.
 */
using System.Collections.Generic;
using System.Linq;
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// Detects ambiguous standalone string predicates
    /// </summary>
    internal class StandaloneStringPredicateDetector: FlareExpressionSearch<string>
    {
        private static readonly string[] NoErrors = { };

        public static string[] Check(FlareExpression expression)
        {
            var errorDetector = new StandaloneStringPredicateDetector();
            // A bare string at the root is not an operand of any logical call, so SearchOne cannot
            // report it and it is checked here instead.
            var found = errorDetector.Search(expression).ToList();
            if (expression is FlareTextExpression ||
                expression is FlareConstantExpression cx && cx.ConstantValue is string)
                found.Add(expression.DumpFormat);
            return found.ToArray();
        }

        protected override IEnumerable<string> SearchOne(FlareExpression expression)
        {
            if (expression is FlareCallExpression lx &&
                ExpressionLanguage.LogicalOperators.Contains(lx.OperatorName))
            {
                foreach (var child in lx.Operands)
                {
                    if (child is FlareTextExpression ||
                        child is FlareConstantExpression cx && cx.ConstantValue is string)
                        yield return child.DumpFormat;
                }
            }
        }
    }
}
