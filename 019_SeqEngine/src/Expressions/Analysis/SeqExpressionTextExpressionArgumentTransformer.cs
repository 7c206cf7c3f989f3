/*
 * Routes calls to the string and comparison operators listed in Rewriters to the rewriter
 * registered for that operator. Every other call goes through the ordinary identity transform.
 */
using Seq.Engine.Expressions.Analysis.Matching;
using Seq.Engine.Expressions.Ast;
using System.Collections.Generic;

namespace Seq.Engine.Expressions.Analysis
{
    class SeqExpressionTextExpressionArgumentTransformer : SeqExpressionIdentityTransformer
    {
        static readonly Dictionary<string, MatchingRewriter> Rewriters = new(ExpressionLanguage.OperatorComparer)
        {
            ["Contains"] = new RegexSecondMatchCallRewriter(),
            ["IndexOf"] = new RegexSecondMatchCallRewriter(),
            ["LastIndexOf"] = new RegexSecondMatchCallRewriter(),
            ["StartsWith"] = new RegexSecondMatchCallRewriter(),
            ["EndsWith"] = new RegexSecondMatchCallRewriter(),

            ["Equal"] = new SymmetricMatchCallRewriter(),
            ["NotEqual"] = new SymmetricMatchCallRewriter(),

            ["Replace"] = new RegexArgMatchCallRewriter(1)
        };

        public static SeqExpression Rewrite(SeqExpression expression)
        {
            return new SeqExpressionTextExpressionArgumentTransformer().Transform(expression);
        }

        protected override SeqExpression Transform(SeqCallExpression lx)
        {
            // A matched call is handed, together with this transformer, to its rewriter, and
            // base.Transform is not invoked for it. Lookups use
            // ExpressionLanguage.OperatorComparer.
            if (Rewriters.TryGetValue(lx.OperatorName, out var rewriter))
                return rewriter.Rewrite(lx, this);

            return base.Transform(lx);
        }
    }
}
