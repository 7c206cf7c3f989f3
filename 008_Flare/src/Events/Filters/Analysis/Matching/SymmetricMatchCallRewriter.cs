/*
 * Handles two-operand matching calls where a pattern may sit on either side, always moving it
 * second so the other operand is the value being matched. The pattern must match the whole value,
 * and calls without a pattern get the plain or ignore-case operator name.
 */
using System;
using System.Text.RegularExpressions;
using Flare.Events.Filters.Expressions;
namespace Flare.Events.Filters.Analysis.Matching
{
	internal class SymmetricMatchCallRewriter : MatchingRewriter
	{
		public override FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
		{
			if (lx.Operands.Length != 2)
			{
				return base.Rewrite(lx, rewriteArm);
			}
			var tx0 = lx.Operands[0] as FilterTextExpression;
			var tx1 = lx.Operands[1] as FilterTextExpression;
			if (tx0?.Matching == FilterTextMatching.RegularExpression || tx0?.Matching == FilterTextMatching.RegularExpressionInsensitive || tx1?.Matching == FilterTextMatching.RegularExpression || tx1?.Matching == FilterTextMatching.RegularExpressionInsensitive)
			{
				if (tx1?.Matching != FilterTextMatching.RegularExpression && tx1?.Matching != FilterTextMatching.RegularExpressionInsensitive)
				{
					// After the swap tx1 is the regex, so this recursion happens at most once.
					return Rewrite(new FilterCallExpression(lx.OperatorName, new[] { lx.Operands[1], lx.Operands[0] }), rewriteArm);
				}
				var patternRxOptions = RegexOptions.None;
				if (UseCaseInsensitiveRegexMatching(tx0, tx1.Matching))
				{
					patternRxOptions |= RegexOptions.IgnoreCase;
				}
				// The wrapper makes the pattern match the whole value, and the group keeps
				// alternation anchored: a|b becomes ^(?:a|b)$, whereas ^a|b$ would also accept
				// "ax".
				var patternRx = new Regex("^(?:" + tx1.Text + ")$", patternRxOptions | RegexOptions.ExplicitCapture, TimeSpan.FromSeconds(1));
				return new FilterCallExpression(FilterLanguage.ToRuntimePattern(lx.OperatorName), rewriteArm.Transform(lx.Operands[0]), new FilterConstantExpression(patternRx));
			}
			return new FilterCallExpression(UseCaseInsensitiveTextMatching(tx0, tx1) ? FilterLanguage.ToRuntimeIgnoreCase(lx.OperatorName) : lx.OperatorName, new[] { rewriteArm.Transform(lx.Operands[0]), rewriteArm.Transform(lx.Operands[1]) });
		}
	}
}
