/*
 * Turns two-operand calls into a call of the runtime operator name given at construction, with
 * both operands passed through the rewriting transformer; other operand counts keep their own
 * operator through the base rewrite.
 */
using System;
using Flare.Events.Filters.Expressions;
namespace Flare.Events.Filters.Analysis.Matching
{
	internal class IndexOfIgnoreCaseCallRewriter : MatchingRewriter
	{
		private readonly string _runtimeOperatorName;

		public IndexOfIgnoreCaseCallRewriter(string runtimeOperatorName)
		{
			if (runtimeOperatorName == null)
			{
				throw new ArgumentNullException(nameof(runtimeOperatorName));
			}
			_runtimeOperatorName = runtimeOperatorName;
		}

		public override FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
		{
			if (lx.Operands.Length != 2)
			{
				return base.Rewrite(lx, rewriteArm);
			}
			return new FilterCallExpression(_runtimeOperatorName, new[] { rewriteArm.Transform(lx.Operands[0]), rewriteArm.Transform(lx.Operands[1]) });
		}
	}
}
