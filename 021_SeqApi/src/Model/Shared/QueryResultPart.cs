/*
 * Holds a query result in several shapes: column names with rows, time series, time slices, column
 * metadata, variables and statistics, or else an error with reasons and a suggestion.
 */
using System.Collections.Generic;
using Seq.Api.Model.Data;

namespace Seq.Api.Model.Shared {
    public class QueryResultPart {
        public string[] Columns { get; set; }

        public object[][] Rows { get; set; }

        public TimeseriesPart[] Series { get; set; }

        /// <summary>
        /// Metadata entries are keyed by an int; every member of this class starts null, so readers
        /// must check each one they use.
        /// </summary>
        public Dictionary<int, ColumnMetadataPart> ColumnMetadata { get; set; }

        public TimeSlicePart[] Slices { get; set; }

        public ColumnMetadataPart TimeColumnMetadata { get; set; }

        public Dictionary<string, object> Variables { get; set; }

        public QueryExecutionStatisticsPart Statistics { get; set; }

        public string Error { get; set; }

        public string[] Reasons { get; set; }

        public string Suggestion { get; set; }
    }
}
