using Flare;
using System;
using System.Linq;

using Serilog;

using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.EagerEvaluation;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Expressions.RegularExpressions;

using Seq.Engine.Expressions.RangeConstraints;
using Seq.Engine.Semantics;

namespace Seq.Engine.Expressions
{
	/// <summary>
	/// Rewrites parsed filters into executable form and extracts information that lets scans be
	/// narrowed.
	/// </summary>
	static class FilterPlanner
	{
		/// <summary>
		/// Prepare a rewritten expression for execution, extracting any conjunctive timestamp range constraints.
		/// </summary>
		/// <returns>
		/// A plan holding the rewritten expression, any extracted range constraints, and the expression without them.
		/// </returns>
		public static FilterPlan Plan(SeqExpression ast, StorageSchema schema)
		{
			if (ast == null) throw new ArgumentNullException(nameof(ast));
			var regexErrors = SeqExpressionRegexChecker.Check(ast);
			if (regexErrors.Length > 0) throw new SeqSyntaxErrorException(string.Join(" ", regexErrors));
			// The order of the rewrites matters; each stage works on the output of the previous
			// one.
			var executableExpression = ast;
			// The next few transformers are run as separate rewriting stages, each over the output of the previous one.
			executableExpression =
				SeqExpressionTextExpressionArgumentTransformer.Rewrite(
					executableExpression
				);
			executableExpression =
				SeqExpressionTextExpressionDesugaring.Rewrite(
					executableExpression,
					schema
				);
			// Run AFTER the text expression rewriters because they can convert an argument into a `SeqConstantExpression`
			// that then can be optimised by the following rewriter:
			executableExpression =
				SeqExpressionConstantDateTimeRewriter.Rewrite(
					executableExpression
				);
			// Stays null when no range constraint is found, which makes TryApplyRangeConstraint
			// return false.
			FilterPlanPredicate filterWithinConstrainedRange = default;
			if (FilterExpressionRangeConstraintExtractor.TryExtractRangeConstraint(
				executableExpression,
				out var filterMinusRangeConstraint,
				out var rangeStartOffsetFromNow,
				out var rangeEndOffsetFromNow,
				out var rangeStartAbsolute,
				out var rangeEndAbsolute))
			{
				filterWithinConstrainedRange = new FilterPlanPredicate(
					filterMinusRangeConstraint,
					GetEquivalentExactId(filterMinusRangeConstraint)
				);
			}
			Log.Debug(
				"{Ast} will execute as {Executable} (within constrained range: {WithinConstrainedRange})",
				ast,
				executableExpression,
				filterMinusRangeConstraint
			);
			return new FilterPlan(
				executableExpression,
				GetEquivalentExactId(executableExpression),
				rangeStartOffsetFromNow,
				rangeEndOffsetFromNow,
				rangeStartAbsolute,
				rangeEndAbsolute,
				filterWithinConstrainedRange
			);
		}

		/// <summary>
		/// Get the corresponding Id from an expression that exactly matches `Id = 'event-id'`.
		/// If the expression is not exactly matching an Id, then this method returns null.
		/// </summary>
		private static Key? GetEquivalentExactId(SeqExpression root)
		{
			// Only a two-operand Equal, or its scalar runtime form, can be an exact id match;
			// pattern and wildcard forms are excluded.
			if (root is not SeqCallExpression call ||
				!(ExpressionLanguage.IsSameOperator(call.OperatorName, ExpressionLanguage.OpEqual) ||
				ExpressionLanguage.IsSameOperator(call.OperatorName, ExpressionLanguage.RuntimeOpEqualScalar)) ||
				call.Operands.Length != 2)
			{
				return null;
			}
			bool seenIdKeyword = false;
			Key? seenEventId = null;
			foreach (var operand in call.Operands)
			{
				switch (operand)
				{
					// Only the built-in Id qualifies; a user property that is also named Id does
					// not.
					case SeqPropertyExpression p when
						p.IsBuiltIn &&
						p.PropertyName == ExpressionLanguage.PropId:
						seenIdKeyword = true;
						break;
					case SeqConstantExpression c when c.ConstantValue is string str:
						// The call's IgnoreCase flag is passed through, so the string is parsed
						// under the same case rule as the comparison. A string that is not a valid
						// event id rules out the shortcut entirely.
						if (EventAsDocument.TryToEventKey(str, call.IgnoreCase, out var eventId))
						{
							seenEventId = eventId;
							break;
						}
						else return null;
					default:
						return null;
				}
			}
			// Both operands are needed, in either order; two constants or two Id properties return
			// null.
			return seenIdKeyword && seenEventId is {} eventIdBits ? eventIdBits : null;
		}
	}
}
