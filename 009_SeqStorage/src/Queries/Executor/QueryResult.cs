/*
 * Holds a query outcome in one of four shapes. Each constructor sets only one of Series, Slices,
 * Rowset or Errors and leaves the others null. The three data shapes require non-null columns,
 * payload and statistics. The error shape leaves Columns and Statistics null.
 */
using System;

namespace Seq.Storage.Queries.Executor
{
    public class QueryResult
    {
        public string[] Columns { get; }
        public object[][] Rowset { get; }
        public Timeseries[] Series { get; }
        public TimeSlice[] Slices { get; }
        public ExecutionStatistics Statistics { get; }

        public string[] Errors { get; }
        public string Suggestion { get; }
        /// <summary>
        /// Tests Errors for null only, so even an empty errors array marks the result as failed.
        /// </summary>
        public bool HasErrors
        {
            get { return Errors != null; }
        }

        public QueryResult(string[] columns, Timeseries[] series, ExecutionStatistics statistics)
        {
            if (columns == null) throw new ArgumentNullException("columns");
            if (series == null) throw new ArgumentNullException("series");
            if (statistics == null) throw new ArgumentNullException("statistics");

            Columns = columns;
            Series = series;
            Statistics = statistics;
        }

        public QueryResult(string[] columns, TimeSlice[] slices, ExecutionStatistics statistics)
        {
            if (columns == null)
                throw new ArgumentNullException("columns");
            if (slices == null)
                throw new ArgumentNullException("slices");
            if (statistics == null)
                throw new ArgumentNullException("statistics");
            Columns = columns;
            Slices = slices;
            Statistics = statistics;
        }

        public QueryResult(string[] columns, object[][] rowset, ExecutionStatistics statistics)
        {
            if (columns == null) throw new ArgumentNullException("columns");
            if (rowset == null) throw new ArgumentNullException("rowset");
            if (statistics == null) throw new ArgumentNullException("statistics");

            Columns = columns;
            Rowset = rowset;
            Statistics = statistics;
        }

        /// <summary>
        /// The suggestion is optional and may stay null.
        /// </summary>
        public QueryResult(string[] errors, string suggestion = null)
        {
            if (errors == null) throw new ArgumentNullException("errors");
            Errors = errors;
            Suggestion = suggestion;
        }
    }
}
