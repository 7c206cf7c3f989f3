/*
 * Describes one chart query: a nullable data source, measurement columns, joins, where and having
 * strings, grouping and ordering lists, display style and a nullable limit.
 */
using System.Collections.Generic;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Dashboarding {
    public class ChartQueryPart {
        public string Id { get; set; }

        /// <summary>
        /// Null leaves the source unset, which is distinct from Stream, the enum's zero value.
        /// </summary>
        public DataSource? DataSource { get; set; }

        /// <summary>
        /// Measurements, Joins and DisplayStyle start non-null, but GroupBy and OrderBy stay null
        /// until assigned, so readers must check them.
        /// </summary>
        public List<ColumnPart> Measurements { get; set; } = new List<ColumnPart>();

        public List<JoinPart> Joins { get; set; } = new List<JoinPart>();

        public string Where { get; set; }

        public SignalExpressionPart SignalExpression { get; set; }

        public List<string> GroupBy { get; set; }

        public MeasurementDisplayStylePart DisplayStyle { get; set; } = new MeasurementDisplayStylePart();

        public string Having { get; set; }

        public List<string> OrderBy { get; set; }

        /// <summary>
        /// Null means no limit was given.
        /// </summary>
        public int? Limit { get; set; }
    }
}
