/*
 * Routes calls whose operator name is in a fixed table to a matching rewriter, passing this
 * transformer along; other calls are walked by the identity transformer. Table lookup uses
 * FilterLanguage.OperatorComparer rather than plain string equality. Any text literal that reaches
 * this transformer's own Transform becomes a plain string constant, dropping its matching mode.
 */
using System.Collections.Generic;
using Flare.Events.Filters.Analysis.Matching;
using Flare.Events.Filters.Expressions;
using Dict = System.Collections.Generic.Dictionary<string, Flare.Events.Filters.Analysis.Matching.MatchingRewriter>;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionTextMatchingTransformer : FilterExpressionIdentityTransformer
    {
        /// <summary>
        /// Static and only read after initialisation. Several operators share a rewriter type, and
        /// the two IgnoreCase index operators each get a rewriter built with its target operator
        /// name.
        /// </summary>
        private static readonly Dict Rewriters = new Dict(FilterLanguage.OperatorComparer)
        {
            ["Contains"] = new RegexSecondMatchCallRewriter(),
            ["IndexOf"] = new RegexSecondMatchCallRewriter(),
            ["LastIndexOf"] = new RegexSecondMatchCallRewriter(),
            ["IndexOfIgnoreCase"] = new IndexOfIgnoreCaseCallRewriter("_Seq_IndexOfIgnoreCase"),
            ["LastIndexOfIgnoreCase"] = new IndexOfIgnoreCaseCallRewriter("_Seq_LastIndexOfIgnoreCase"),
            ["StartsWith"] = new RegexSecondMatchCallRewriter(),
            ["EndsWith"] = new RegexSecondMatchCallRewriter(),
            ["Equal"] = new SymmetricMatchCallRewriter(),
            ["NotEqual"] = new SymmetricMatchCallRewriter(),
        };

        public static FilterExpression Rewrite(FilterExpression expression)
        {
            var rewriter = new FilterExpressionTextMatchingTransformer();
            return rewriter.Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            MatchingRewriter rewriter;
            if (Rewriters.TryGetValue(lx.OperatorName, out rewriter))
                return rewriter.Rewrite(lx, this);

            return base.Transform(lx);
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            return new FilterConstantExpression(tx.Text);
        }
    }
}
