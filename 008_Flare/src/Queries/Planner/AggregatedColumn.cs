/*
 * Holds one aggregated output column: its aggregate operators, the indices of its value columns
 * and a required compiled modification, and builds the column's display header. LabelOrDefault
 * returns the explicit label if one is set. With one operator over an unmodified plain property
 * that is not a count-distinct, ignore-case or "names" aggregation, the header is the operator
 * name and the property. Other single-operator columns show the operator name with underscores
 * turned into spaces. Columns with several operators fall back to a 1-based column number.
 */
using Flare.Expressions;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using System;

namespace Flare.Queries.Planner;

internal class AggregatedColumn
{
    /// <summary>
    /// Comes from the constructor; when true, LabelOrDefault never puts the property name in the
    /// header.
    /// </summary>
    private readonly bool _isModified;

    public AggregatedColumn(AggregateOperator[] operators, int[] valueColumnIndices, CompiledPureUnaryExpression modification, bool isModified, string label = null)
    {
        this.Label = label;
        this.Operators = operators ?? throw new ArgumentNullException(nameof(operators));
        // Not null-checked, unlike operators and modification.
        this.ValueColumnIndices = valueColumnIndices;
        this.Modification = modification ?? throw new ArgumentNullException(nameof(modification));
        _isModified = isModified;
    }

    public string Label { get; }

    public AggregateOperator[] Operators { get; }

    public int[] ValueColumnIndices { get; }

    public CompiledPureUnaryExpression Modification { get; }

    public string LabelOrDefault(int index)
    {
        if (Label is not null) return Label;
        if (Operators.Length == 1)
        {
            var agg = Operators[0];

            if (agg.ValueParameter is FlarePropertyExpression property &&
                !_isModified && // only show unmodified properties
                !ExpressionLanguage.IsSameOperator(agg.AggregationName, QueryLanguage.SqlRuntimeOpAggCountDistinct) &&
                !ExpressionLanguage.IsSameOperator(agg.AggregationName, QueryLanguage.SqlRuntimeOpAggCountDistinctIgnoreCase)  &&
                !ExpressionLanguage.IsSameOperator(agg.AggregationName, QueryLanguage.SqlRuntimeOpAggDistinctIgnoreCase) &&
                !ExpressionLanguage.IsSameOperator(agg.AggregationName, QueryLanguage.DeprecatedSqlOpAggNames))
            {
                return $"({agg.AggregationName} {property.DumpFormat})";
            }

            // For example "count_distinct" becomes "(count distinct)".
            return $"({agg.AggregationName.Replace('_', ' ')})";
        }

        // The index is zero-based, so index 0 gives "(Column 1)".
        return $"(Column {index + 1})";
    }
}
