/*
 * Base for per-operator rewrites of text-matching calls. The default keeps the operator and
 * rewrites each operand through the transformer, and the helpers decide whether matching ignores
 * case.
 */
using System.Linq;
using Flare.Events.Filters.Expressions;
namespace Flare.Events.Filters.Analysis.Matching
{
	internal abstract class MatchingRewriter
	{
		public virtual FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
		{
			return new FilterCallExpression(lx.OperatorName, lx.Operands.Select(rewriteArm.Transform).ToArray());
		}

		/// <summary>
		/// A case-sensitive regex stays sensitive; any other pattern ignores case unless the other
		/// operand is text marked Exact, and a non-text other operand (null) counts as insensitive.
		/// </summary>
		protected static bool UseCaseInsensitiveRegexMatching(FilterTextExpression optTxt, FilterTextMatching matching)
		{
			if (matching == FilterTextMatching.RegularExpression)
			{
				return false;
			}
			return optTxt?.Matching != FilterTextMatching.Exact;
		}

		/// <summary>
		/// Case is ignored only when at least one operand is text and neither is marked Exact; for
		/// example a property against non-Exact text ignores case.
		/// </summary>
		protected static bool UseCaseInsensitiveTextMatching(FilterTextExpression tx0, FilterTextExpression tx1)
		{
			if (tx0 == null && tx1 == null)
			{
				return false;
			}
			if (tx0 != null && tx0.Matching == FilterTextMatching.Exact)
			{
				return false;
			}
			return tx1?.Matching != FilterTextMatching.Exact;
		}
	}
}
