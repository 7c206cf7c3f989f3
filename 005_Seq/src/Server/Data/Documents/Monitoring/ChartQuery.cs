/*
 * Describes one query behind a chart: measurements, an optional signal expression and where
 * filter, group-by keys, attached alerts and a display style. ToString joins these into a
 * query-like text. The list properties start empty and DisplayStyle refuses null, but Id is only
 * validated when assigned.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Data.Documents.Monitoring
{
    public class ChartQuery
    {
        string _id;
        public string Where { get; set; }

        /// <summary>
        /// Serialized through SignalExpressionJsonConverter instead of the default JSON handling.
        /// </summary>
        [JsonConverter(typeof(SignalExpressionJsonConverter))]
        public SignalExpression SignalExpression { get; set; }

        public List<Measurement> Measurements { get; set; } = new List<Measurement>();
        public List<Alert> Alerts { get; set; } = new List<Alert>();
        public List<string> GroupBy { get; set; } = new List<string>();

        MeasurementDisplayStyle _displayStyle = new MeasurementDisplayStyle();

        /// <summary>
        /// Leaves Id null, since the validating setter is skipped.
        /// </summary>
        [System.Obsolete("Persistence constructor")]
        public ChartQuery()
        {
            
        }

        public ChartQuery(string id)
        {
            Id = id;
        }

        public string Id
        {
            get => _id;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An id is required.");
                _id = value;
            }
        }

        public MeasurementDisplayStyle DisplayStyle
        {
            get => _displayStyle;
            set
            {
                // Keeps DisplayStyle non-null, matching its initializer.
                if (value == null) throw new ArgumentNullException(nameof(value));
                _displayStyle = value;
            }
        }

        /// <summary>
        /// For example, Where "x &gt; 1" and GroupBy A and B append " where x &gt; 1 group by A, B"
        /// after the measurements; a null Where or empty GroupBy drops that clause, but an empty
        /// Where still adds " where ".
        /// </summary>
        public override string ToString()
        {
            var result = string.Join(", ", Measurements);
            if (SignalExpression != null)
                result += string.Format(" from {0}", SignalExpression);
            if (Where != null)
                result += $" where {Where}";

            if (GroupBy.Count != 0)
                result += $" group by {string.Join(", ", GroupBy)}";

            return result;
        }
    }
}
