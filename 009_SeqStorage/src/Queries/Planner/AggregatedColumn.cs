/*
 * Describes one aggregate column of a query plan: the aggregation function's name and parameters,
 * the uncompiled value expression next to its compiled form, a compiled unary modification, and an
 * optional label and source text. The constructor rejects null for everything except the label and
 * source expression. LabelOrDefault builds a display label when none was given.
 */
using System;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Planner
{
    class AggregatedColumn
    {
        /// <summary>
        /// Set only by the constructor and read only by LabelOrDefault, where true stops the
        /// property from appearing in the generated label.
        /// </summary>
        readonly bool _isModified;

        public string Label { get; }
        public string SourceExpression { get; }
        public string AggregationName { get; }
        public object[] AggregationParameters { get; }
        /// <summary>
        /// Unlike the other members this can be reassigned after construction, and LabelOrDefault
        /// reads whatever value it holds at that time.
        /// </summary>
        public FilterExpression ValueExpression { get; set; }
        public CompiledLiftedFilterExpression Value { get; }
        public CompiledPureUnaryExpression Modification { get; }

        public AggregatedColumn(string aggregationName, object[] aggregationParameters, FilterExpression valueExpression, CompiledLiftedFilterExpression value, CompiledPureUnaryExpression modification, bool isModified, string label = null, string sourceExpression = null)
        {
            if (aggregationName == null) throw new ArgumentNullException(nameof(aggregationName));
            if (aggregationParameters == null) throw new ArgumentNullException(nameof(aggregationParameters));
            if (valueExpression == null) throw new ArgumentNullException(nameof(valueExpression));
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (modification == null) throw new ArgumentNullException(nameof(modification));
            Label = label;
            SourceExpression = sourceExpression;
            AggregationName = aggregationName;
            AggregationParameters = aggregationParameters;
            ValueExpression = valueExpression;
            Value = value;
            Modification = modification;
            _isModified = isModified;
        }

        public string LabelOrDefault(int index)
        {
            if (Label != null) return Label;

            var prop = ValueExpression as FilterPropertyExpression;
            if (prop != null && !_isModified)
            {
                // e.g. "(sum Model.Timings.Database)".

                switch (AggregationName)
                {
                    // For these two, even an unmodified bare property falls through to the generic
                    // form without the property.
                    case "count_distinct":
                    case "names":
                        break;
                    default:
                        return $"({AggregationName} {prop})";
                }
            }

            // Underscores become spaces only in this generic form, so "count_distinct" gives
            // "(count distinct)", while the property form keeps the name as written.
            return $"({AggregationName.Replace('_', ' ')})";
        }
    }

}
