/*
 * Describes one projected output column: the evaluated expression, which must not be null, an
 * optional label, and the expression as first written, which supplies the default description and
 * label.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Planner;

using System.Diagnostics.CodeAnalysis;
using Expressions.Analysis;

class ProjectedColumn : IAliasDefinition
{
	public string? Label { get; }
	public SeqExpression OriginalValue { get; }
	public SeqExpression Value { get; }

	public ProjectedColumn(SeqExpression value, string? label, SeqExpression originalValue)
	{
		Label = label;
		OriginalValue = originalValue;
		Value = value ?? throw new ArgumentNullException(nameof(value));
	}

    public string Description() => Label ?? ColumnLabel.GetDefaultDescription(OriginalValue);

    /// <summary>
    /// When there is neither an explicit label nor a property-based default label, both outputs are
    /// null and the method returns false. Otherwise the alias is paired with Value rather than
    /// OriginalValue.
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
