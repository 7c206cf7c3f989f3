/*
 * Describes one projected column: the source expression, its compiled form, which are both
 * required, and an optional label used for display.
 */
using System;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Planner
{
    class ProjectedColumn
    {
        public string Label { get; }
        public FilterExpression ValueExpression { get; }
        public CompiledLiftedFilterExpression Value { get; }

        public ProjectedColumn(FilterExpression valueExpression, CompiledLiftedFilterExpression value, string label = null)
        {
            if (valueExpression == null) throw new ArgumentNullException(nameof(valueExpression));
            if (value == null) throw new ArgumentNullException(nameof(value));
            Label = label;
            ValueExpression = valueExpression;
            Value = value;
        }

        public string LabelOrDefault(int index)
        {
            // The index is zero-based, so the first unlabelled column (index 0) is named "(Column
            // 1)".
            return Label ?? $"(Column {index+1})";
        }
    }

}
