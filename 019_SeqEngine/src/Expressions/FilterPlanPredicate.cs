/*
 * Pairs an executable expression with the event id it is equivalent to, when the expression
 * matches exactly one event by id. The planner builds one for the whole filter and one for the
 * filter without its range terms.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Flare;

using Seq.Engine.Expressions.Ast;
using Seq.Engine.Time;

namespace Seq.Engine.Expressions
{
	public class FilterPlanPredicate
	{
		public SeqExpression Expression { get; }
		public Key? EquivalentExactId { get; }

		public FilterPlanPredicate(SeqExpression actual, Key? equivalentExactId)
		{
			Expression = actual ?? throw new ArgumentNullException(nameof(actual));
			EquivalentExactId = equivalentExactId;
		}

		/// <summary>
		/// Returns false, with a null out value, when no exact id was found.
		/// </summary>
		public bool IsExactIdMatch(
			[NotNullWhen(true)]
			out Key? equivalentExactId)
		{
			equivalentExactId = EquivalentExactId;
			return EquivalentExactId != null;
		}
	}
}
