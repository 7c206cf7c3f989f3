namespace Flare.Queries.Executor {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// A complete set of results for a Flare expression.
  /// </summary>
  public class QueryResult {
    /// <summary>
    /// One shared empty map, so non-error results never expose a null Variables. Through the
    /// read-only interface it cannot be changed.
    /// </summary>
    static readonly IReadOnlyDictionary<string, object> NoVariables = new Dictionary<string, object>();

    /// <summary>
    /// True whenever Errors is non-null, even if the array is empty. Only the error constructor
    /// sets Errors.
    /// </summary>
    public bool HasErrors {
      get {
        return Errors != null;
      }
    }

    /// <summary>
    /// The columns of output which should be displayed for the result set.
    /// </summary>
    /// <remarks>
    /// Even if there are no rows, as when used for variables, there will be columns defined.
    /// </remarks>
    public string[] Columns { get; }

    /// <summary>
    /// How long the query took to normalize, plan, and execute.
    /// </summary>
    public ExecutionStatistics Statistics { get; }

    /// <summary>
    /// In the case that the query was a variable assignment, this will be the variables' names and values
    /// </summary>
    public IReadOnlyDictionary<string, object> Variables { get; }


    /// <summary>
    /// The simple array of rows, each containing the columns.
    /// </summary>
    /// <value>The rowset.</value>
    public object[][] Rowset { get; }

    /// <summary>
    ///  A simple matrix of columns by rows for the Series output.
    /// </summary>
    /// <remarks>
    /// Only the widest of nested collections will have the series data.
    /// For example, <code>select series total_cpu within realm then by host as (host, t)</code>
    /// would have the timeseries for each host, while the realm total's series would be empty.
    /// </remarks>
    public Timeseries[] Series { get; }

    /// <summary>
    /// An array of slices, each of which has a start time and a row set
    /// </summary>
    public TimeSlice[] Slices { get; }

    /// <summary>
    ///  Optional array of distinct errors describing what went wrong.
    /// </summary>
    public string[] Errors { get; }

    /// <summary>
    /// Suggested syntax corrections for the query.
    /// </summary>
    public string Suggestion { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryResult"/> class.
    /// </summary>
    /// <param name="columns">The columns.</param>
    /// <param name="series">The series for the Series.Value</param>
    /// <param name="statistics">The execution statistics.</param>
    public QueryResult(string[] columns, Timeseries[] series, ExecutionStatistics statistics) {
      // Each data constructor fills exactly one of Series, Slices or Rowset and leaves the other
      // two null, so readers must check which one is present.
      this.Columns = columns ?? throw new ArgumentNullException(nameof(columns));
      this.Series = series ?? throw new ArgumentNullException(nameof(series));
      this.Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
      this.Variables = NoVariables;
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="QueryResult"/> class.
    /// </summary>
    /// <param name="columns">The columns.</param>
    /// <param name="slices">The rowsets </param>
    /// <param name="statistics">The execution statistics.</param>
    public QueryResult(string[] columns, TimeSlice[] slices, ExecutionStatistics statistics) {
      this.Columns = columns ?? throw new ArgumentNullException(nameof(columns));
      this.Slices = slices ?? throw new ArgumentNullException(nameof(slices));
      this.Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
      this.Variables = NoVariables;
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="QueryResult"/> class.
    /// </summary>
    /// <param name="columns">The columns.</param>
    /// <param name="rowset">A simple flat array</param>
    /// <param name="statistics">The execution statistics.</param>
    public QueryResult(string[] columns, object[][] rowset, ExecutionStatistics statistics) {
      this.Columns = columns ?? throw new ArgumentNullException(nameof(columns));
      this.Rowset = rowset ?? throw new ArgumentNullException(nameof(rowset));
      this.Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
      this.Variables = NoVariables;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryResult"/> class.
    /// </summary>
    /// <param name="variables">Variables defined by the query.</param>
    /// <param name="statistics">The execution statistics.</param>
    public QueryResult(IReadOnlyDictionary<string, object> variables, ExecutionStatistics statistics) {
      // Variable assignments still get empty, non-null Columns and Rowset, so display code can
      // loop over them without a null check.
      this.Columns = Array.Empty<string>();
      this.Rowset = Array.Empty<object[]>();
      this.Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
      this.Variables = variables ?? throw new ArgumentNullException(nameof(variables));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryResult"/> class.
    /// </summary>
    /// <param name="errors">The errors.</param>
    /// <param name="suggestion">The suggestion.</param>
    public QueryResult(string[] errors, string suggestion=null) {

      // Error results leave Columns, Statistics, Rowset, Series and Slices all null.
      this.Errors = errors ?? throw new ArgumentNullException(nameof(errors));
      this.Suggestion = suggestion;
      // Unlike every other constructor, Variables is null here, so callers must check HasErrors
      // before reading it.
      this.Variables = null;
    }
  }
}
