using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Seq.Engine.Expressions.RangeConstraints;

/// <summary>
/// Performs analysis of signals to extract a constant timestamp lower-, upper- or compound-bound.
/// </summary>
internal class FilterExpressionRangeConstraintExtractor
{
	static readonly SeqConstantExpression ConstantTrue = new(true);

	/// <summary>
	/// Identify a timestamp constraint in a filter expression, and pull that constraint out of the query
	/// by rewriting it into an equivalent free of the constraint.
	/// </summary>
	/// <param name="expression">An expression; ideally, a filter on signals expressed as `select ... where @Timestamp ...`.</param>
	/// <param name="withoutRangeConstraint">The expression with range constraints removed, if any were found.</param>
	/// <param name="rangeStartOffsetFromNow">Gets the start datetime of a query's range as a <see cref="TimeSpan" /> offset before <see cref="DateTime.Now" />. May be <see langword="null" /> if the query doesn't have a consistent lower-bound.</param>
	/// <param name="rangeEndOffsetFromNow">Gets the end datetime of a query's range as a <see cref="TimeSpan" /> offset before <see cref="DateTime.Now" />. May be <see langword="null" /> if the query doesn't have a consistent upper-bound.</param>
	/// <param name="rangeStartAbsolute">Gets the start datetime of a query's range. May be <see langword="null" /> if the query doesn't have a consistent lower-bound.</param>
	/// <param name="rangeEndAbsolute">Gets the end datetime of a query's range. May be <see langword="null" /> if the query doesn't have a consistent upper-bound.</param>
	/// <returns><c>true</c> if range constraints were found; otherwise, <c>false</c>.</returns>
	public static bool TryExtractRangeConstraint(
		SeqExpression expression,
		[NotNullWhen(true)] out SeqExpression? withoutRangeConstraint,
		out TimeSpan? rangeStartOffsetFromNow,
		out TimeSpan? rangeEndOffsetFromNow,
		out DateTime? rangeStartAbsolute,
		out DateTime? rangeEndAbsolute)
	{
		rangeStartOffsetFromNow = rangeEndOffsetFromNow = null;
		rangeEndAbsolute = rangeStartAbsolute = null;

		var clauses = TimestampClauseExtractor.Extract(expression);
		if (clauses.Length == 0)
		{
			withoutRangeConstraint = null;
			return false;
		}

		{
			var lowerClauses = clauses.Where(c => c is { IsLowerBound: true, Offset: not null });
			if (lowerClauses.Any())
			{
				// The largest offset back from now gives the widest lower bound across the
				// clauses.
				rangeStartOffsetFromNow = lowerClauses.Max(c => c.Offset!.Value);
			}

			var upperClauses = clauses.Where(c => c is { IsLowerBound: false, Offset: not null });
			if (upperClauses.Any())
			{
				// The upper bound uses the smallest offset. For example, offsets of 1h and 2h give
				// an end of 1h ago, plus one tick if every 1h clause is inclusive.
				var minOffset = upperClauses.Min(c => c.Offset!.Value);
				// If all clauses with the least offset are inclusive, move the end of the range
				// forward by one tick so that the bound itself is included.
				bool shouldNudgeTickwise = upperClauses.Where(c => c.Offset!.Value == minOffset).All(c => c.IsBoundInclusive);

				rangeEndOffsetFromNow = shouldNudgeTickwise ? minOffset + TimeSpan.FromTicks(1) : minOffset;
			}

			var lowerClausesAbsolute = clauses.Where(c => c is { IsLowerBound: true, Absolute: not null });
			if (lowerClausesAbsolute.Any())
			{
				rangeStartAbsolute = lowerClausesAbsolute.Max(c => c.Absolute!.Value);
			}

			var upperClausesAbsolute = clauses.Where(c => c is { IsLowerBound: false, Absolute: not null });
			if (upperClausesAbsolute.Any())
			{
				// For absolute bounds the earliest time wins. If every clause at that time is
				// inclusive, the end becomes that time plus one tick.
				var minAbsolute = upperClausesAbsolute.Min(c => c.Absolute!.Value);
				// If all clauses with the least absolute are inclusive, move the end of the range
				// forward by one tick so that the bound itself is included.
				bool shouldNudgeTickwise = upperClausesAbsolute.Where(c => c.Absolute!.Value == minAbsolute).All(c => c.IsBoundInclusive);

				rangeEndAbsolute = shouldNudgeTickwise ? minAbsolute + TimeSpan.FromTicks(1) : minAbsolute;
			}
		}

		withoutRangeConstraint = expression;

		// Only inclusive lower bounds and exclusive upper bounds are removed. These match a range
		// with an inclusive start and an exclusive end, so other clauses stay in the expression
		// and are still evaluated.
		var expressionsToRemove = clauses
			.Where(c => c is not null && ((c.IsLowerBound && c.IsBoundInclusive) || (!c.IsLowerBound && !c.IsBoundInclusive)))
			.Select(c => c.Expression)
			.ToArray();
		// Removed clauses become constant true, which the simplifier below then folds away.
		withoutRangeConstraint = SeqExpressionNodeReplacer.Replace(withoutRangeConstraint, expressionsToRemove, ConstantTrue);

		// Simplify by removing the constant terms left behind.
		withoutRangeConstraint = SeqExpressionBooleanConstantTermEliminator.Simplify(withoutRangeConstraint);

		return true;
	}
}
