/*
 * Describes one output column of an aggregating query: the expression to evaluate, an optional
 * label, and the expression as first written, which supplies its default description and alias.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Planner;

using System.Diagnostics.CodeAnalysis;
using Expressions.Analysis;

class AggregatedColumn : IAliasDefinition
{
	public string? Label { get; }
	public SeqExpression OriginalValue { get; }
	public SeqExpression Value { get; }

	public AggregatedColumn(SeqExpression value, string? label, SeqExpression originalValue)
	{
		Value = value;
		Label = label;
		OriginalValue = originalValue;
	}

	public string Description() => Label ?? ColumnLabel.GetDefaultDescription(OriginalValue);

	/// <summary>
	/// Returns false with both outputs null when there is no label and OriginalValue is not an
	/// acceptable property reference. Otherwise the alias is paired with Value, not OriginalValue.
	/// </summary>
	public bool TryGetAlias([NotNullWhen(true)] out string? alias, [NotNullWhen(true)] out SeqExpression? expression)
	{
		alias = Label ?? ColumnLabel.TryGetDefaultLabel(OriginalValue);
		if (alias is null)
		{
			expression = null;
			return false;
		}

		expression = Value;
		return true;
	}
}
