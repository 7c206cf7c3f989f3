/*
 * Walks a filter tree and collects a message for each regular-expression text node that is empty
 * or fails to compile, returning an empty array when there are none. Calls gather messages from
 * every operand and lambdas from their body; other leaves add nothing. UserExpressionSyntax treats
 * any message as a reason to fall back to a text search.
 */
namespace Seq.Storage.Filters.RegularExpressions
{
    using System.Linq;
    using System.Text.RegularExpressions;
    using Seq.Storage.Filters.Analysis;
    using Seq.Storage.Filters.Expressions;

    class FilterExpressionRegexChecker : FilterExpressionTransformer<string[]>
    {
        static readonly string[] NoErrors = new string[0];

        public static string[] Check(FilterExpression expression)
        {
            var checker = new FilterExpressionRegexChecker();
            return checker.Transform(expression);
        }

        protected override string[] Transform(FilterCallExpression lx)
        {
            return lx.Operands.SelectMany(Transform).ToArray();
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
            // Simple text and other matching modes are not patterns, so they are skipped.
            if (tx.Matching != FilterTextMatching.RegularExpression &&
                tx.Matching != FilterTextMatching.RegularExpressionInsensitive)
            {
                return NoErrors;
            }

            // An empty pattern is reported rather than compiled.
            if (tx.Text == "")
            {
                return new[] {"Empty regular expression ignored"};
            }

            try
            {
                // Constructing the Regex serves only as a syntax check: the instance is discarded,
                // and a malformed pattern surfaces as an ArgumentException whose message is passed
                // through.
                new Regex(tx.Text, RegexOptions.ExplicitCapture);
                return NoErrors;
            }
            catch (System.ArgumentException argumentException)
            {
                return new[] { "Malformed regular expression, " + argumentException.Message };
            }
        }

        protected override string[] Transform(FilterLambdaExpression lmx)
        {
            return base.Transform(lmx.Body);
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
