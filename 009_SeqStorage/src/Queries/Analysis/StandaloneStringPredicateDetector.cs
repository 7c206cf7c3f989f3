/*
 * Finds text literals that stand alone as predicates and returns their ToString forms as error
 * strings. A text literal counts when it is the whole expression, or when it is a direct operand
 * of one of FilterLanguage.LogicalOperators. The search descends through call operands and lambda
 * bodies. It does not descend into subproperty receivers.
 */
using System.Linq;
using Seq.Storage.Filters;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Analysis
{
    class StandaloneStringPredicateDetector : FilterExpressionTransformer<string[]>
    {
        static readonly string[] NoErrors = new string[0];

        public static string[] Check(FilterExpression expression)
        {
            var pd = new StandaloneStringPredicateDetector();
            var results = pd.Transform(expression).ToList();
            // The root case is handled here because the text override returns nothing; text only
            // counts by its position, never on its own.
            if (expression is FilterTextExpression)
                results.Add(expression.ToString());
            return results.ToArray();
        }

        protected override string[] Transform(FilterCallExpression lx)
        {
            // Results found in nested operands come first, followed by this call's direct text
            // operands.
            var results = lx.Operands.SelectMany(Transform).ToList();

            // Only operands of logical operators are reported, so a text literal used as a
            // comparison argument is not.
            if (FilterLanguage.LogicalOperators.Contains(lx.OperatorName))
            {
                foreach (var operand in lx.Operands)
                {
                    if (operand is FilterTextExpression)
                        results.Add(operand.ToString());
                }
            }

            return results.ToArray();
        }

        protected override string[] Transform(FilterConstantExpression cx)
        {
            return NoErrors;
        }

        protected override string[] Transform(FilterHashExpression hx)
        {
            return NoErrors;
        }

        protected override string[] Transform(FilterPropertyExpression px)
        {
            return NoErrors;
        }

        protected override string[] Transform(FilterSubpropertyExpression spx)
        {
            return NoErrors;
        }

        protected override string[] Transform(FilterTextExpression tx)
        {
            return NoErrors;
        }

        protected override string[] Transform(FilterLambdaExpression lmx)
        {
            // A lambda body that is itself a text literal is not reported, because only a call's
            // direct text operands are collected.
            return Transform(lmx.Body);
        }

        protected override string[] Transform(FilterParameterExpression prx)
        {
            return NoErrors;
        }

        protected override string[] Transform(FilterWildcardExpression wx)
        {
            return NoErrors;
        }
    }
}
