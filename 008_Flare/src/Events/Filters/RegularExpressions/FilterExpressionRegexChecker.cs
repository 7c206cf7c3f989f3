/*
 * Walks a filter tree and collects an error message for each regular-expression text node that is
 * empty or fails to compile. An empty array means no problems. Calls, arrays and lambda bodies are
 * searched recursively, and every other node kind contributes nothing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.RegularExpressions
{
    internal class FilterExpressionRegexChecker : FilterExpressionTransformer<string[]>
    {
        /// <summary>
        /// A single shared empty array is returned for every node that has no errors.
        /// </summary>
        static readonly string[] NoErrors = new string[] { };

        public static string[] Check(FilterExpression expression)
        {
            var v = new FilterExpressionRegexChecker();
            return v.Transform(expression);
        }

        /// <summary>
        /// Errors from the operands are concatenated in operand order.
        /// </summary>
        protected override string[] Transform(FilterCallExpression lx)
            => lx.Operands.SelectMany(this.Transform).ToArray();

        protected override string[] Transform(FilterConstantExpression cx)
            => NoErrors;

        protected override string[] Transform(FilterHashExpression hx)
            => NoErrors;

        protected override string[] Transform(FilterPropertyExpression px)
            => NoErrors;

        protected override string[] Transform(FilterSubpropertyExpression spx)
            => NoErrors;

        protected override string[] Transform(FilterTextExpression tx)
        {
            if (tx.Matching != FilterTextMatching.RegularExpression &&
                tx.Matching != FilterTextMatching.RegularExpressionInsensitive)
                return NoErrors;

            // An empty pattern is reported as an error, even though Regex would accept it.
            if (tx.Text == "")
                return new[] { "Empty regular expression ignored" };

            try
            {
                // The Regex is built only to test that the pattern parses. Parse failures surface
                // as ArgumentException, and the message is passed through to the user.
                new Regex(tx.Text, RegexOptions.ExplicitCapture);
                return NoErrors;
            }
            catch (System.ArgumentException e)
            {
                return new[] { "Malformed regular expression, " + e.Message };
            }
        }

        /// <summary>
        /// Only the lambda's body is checked.
        /// </summary>
        protected override string[] Transform(FilterLambdaExpression lmx)
            => base.Transform(lmx.Body);

        protected override string[] Transform(FilterParameterExpression prx)
            => NoErrors;

        protected override string[] Transform(FilterWildcardExpression wx)
            => NoErrors;

        protected override string[] Transform(FilterArrayExpression ax)
            => ax.Elements.SelectMany(this.Transform).ToArray();
    }
}
