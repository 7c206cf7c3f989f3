/*
 * Rewrites two-operand matching calls where only the second operand may be a pattern. A regex
 * there becomes a compiled Regex constant passed to the runtime pattern form of the operator;
 * otherwise the plain or ignore-case operator name is chosen by the shared helper.
 */
using System;
using System.Text.RegularExpressions;
using Flare.Events.Filters.Expressions;
namespace Flare.Events.Filters.Analysis.Matching
{
	internal class RegexSecondMatchCallRewriter : MatchingRewriter
	{
		public override FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
		{
			if (lx.Operands.Length != 2)
			{
				return base.Rewrite(lx, rewriteArm);
			}
			var tx0 = lx.Operands[0] as FilterTextExpression;
			var tx1 = lx.Operands[1] as FilterTextExpression;
			if (tx1?.Matching == FilterTextMatching.RegularExpression || tx1?.Matching == FilterTextMatching.RegularExpressionInsensitive)
			{
				var rxOptions = RegexOptions.None;
				if (UseCaseInsensitiveRegexMatching(tx0, tx1.Matching))
				{
					rxOptions = RegexOptions.IgnoreCase;
				}
				// The pattern is not anchored, so it matches anywhere in the value; Multiline
				// makes ^ and $ apply per line, and each match is limited to one second.
				var rx = new Regex(tx1.Text, rxOptions | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Multiline, TimeSpan.FromSeconds(1));
				return new FilterCallExpression(FilterLanguage.ToRuntimePattern(lx.OperatorName), rewriteArm.Transform(lx.Operands[0]), new FilterConstantExpression(rx));
			}
			return new FilterCallExpression(UseCaseInsensitiveTextMatching(tx0, tx1) ? FilterLanguage.ToRuntimeIgnoreCase(lx.OperatorName) : lx.OperatorName, new[] { rewriteArm.Transform(lx.Operands[0]), rewriteArm.Transform(lx.Operands[1]) });
		}
	}
}
