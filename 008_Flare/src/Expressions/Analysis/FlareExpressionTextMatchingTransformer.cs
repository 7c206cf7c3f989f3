/*
 * Rewrites text-matching calls through a table that maps operator names to rewriters, and passes
 * each rewriter this transformer so it can recurse into operands. A call with no entry goes to the
 * base transform. A text node reached on its own becomes a plain string constant, so regex text
 * survives only where a pattern rewriter consumes it.
 */
using System.Collections.Generic;
using Flare.Expressions.Analysis.Matching;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Chooses the runtime form of text-matching calls: case-insensitive for `ci`, and pattern
    /// forms for regular expression operands. Remaining text becomes a string constant.
    /// </summary>
    internal class FlareExpressionTextMatchingTransformer : FlareExpressionIdentityTransformer
    {
        /// <summary>
        /// Lookups use the language's operator comparer. Equal and NotEqual are built with
        /// wholeMatch, so a regex must match the entire value rather than a part of it.
        /// </summary>
        private static readonly Dictionary<string, MatchingRewriter> Rewriters = new(ExpressionLanguage.OperatorComparer)
        {
            ["Contains"] = new PatternMatchCallRewriter(),
            ["IndexOf"] = new PatternMatchCallRewriter(),
            ["LastIndexOf"] = new PatternMatchCallRewriter(),
            ["StartsWith"] = new PatternMatchCallRewriter(),
            ["EndsWith"] = new PatternMatchCallRewriter(),
            ["Equal"] = new PatternMatchCallRewriter(wholeMatch: true),
            ["NotEqual"] = new PatternMatchCallRewriter(wholeMatch: true),
            ["IndexOfIgnoreCase"] = new CallRenameRewriter("_Seq_IndexOfIgnoreCase"),
            ["LastIndexOfIgnoreCase"] = new CallRenameRewriter("_Seq_LastIndexOfIgnoreCase"),
            ["_Seq_In"] = new CallCaseModificationRewriter(),
            ["ElementAt"] = new CallCaseModificationRewriter(),
        };

        public static FlareExpression Rewrite(FlareExpression expression) =>
            new FlareExpressionTextMatchingTransformer().Transform(expression);

        /// <summary>
        /// The call's own ci flag is the starting case-insensitivity that each rewriter receives.
        /// </summary>
        protected override FlareExpression Transform(FlareCallExpression lx) =>
            Rewriters.TryGetValue(lx.OperatorName, out var rewriter)
                ? rewriter.Rewrite(lx, this, lx.IgnoreCase)
                : base.Transform(lx);

        protected override FlareExpression Transform(FlareTextExpression tx) => new FlareConstantExpression(tx.Text);
    }
}
