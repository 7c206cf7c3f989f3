/*
 * Adds one table section for each fixed query against the event store's system tables, running the
 * queries in declared order and copying each result row's column values straight into its table.
 * The column name lists serve only as an optional header row, so they must stay in the same order
 * as the select list of their query.
 */
using Seq.Engine.Events;
using Seq.Server.Features.Diagnostics.Reporting;

namespace Seq.Server.Features.Diagnostics.NativeStorage;

public class NqlQuerySectionReporter : IDiagnosticReporter
{
    readonly IEventStore _eventStore;

    /// <summary>
    /// ShowColumnNames defaults to true; the metrics and parameters queries turn it off, so their
    /// rows appear without a header.
    /// </summary>
    readonly record struct ReportedQuery(
        string Title,
        string[] Columns,
        string Query,
        bool ShowColumnNames = true);
    /// <summary>
    /// The time slice cache query only aggregates, so its table gets a single row of totals.
    /// </summary>
    static readonly ReportedQuery[] Queries= new[]
    {
        new ReportedQuery("Native Storage Metrics", new[] { "name", "value" }, "select name, value from sys_metrics order by name", false),
        new ReportedQuery("Native Storage Tasks", new[] { "task_id", "description", "workers", "approximate_working_set_bytes", "max_working_set_bytes" }, "select task_id, description, workers, approximate_working_set_bytes, max_working_set_bytes from sys_tasks order by task_id"),
        new ReportedQuery("Native Storage Workers", new[] { "task_id", "worker_id", "thread_id", "approximate_working_set_bytes", "state", "error" }, "select task_id, worker_id, thread_id, approximate_working_set_bytes, state, error from sys_workers order by task_id"),
        new ReportedQuery("Native Storage Threads", new[] { "thread_id", "name", "error" }, "select thread_id, name, error from sys_threads"),
        new ReportedQuery("Native Storage Time Slice Cache", new[] { "count", "buckets", "slices", "rows", "approximate_size_bytes" }, "select count(*), sum(total_buckets), sum(total_slices), sum(total_rows), sum(approximate_size_bytes) from sys_time_slice_caches"),
        new ReportedQuery("Native Storage Parameters", new[] { "parameter", "value" }, "select parameter, value from sys_params order by name", false),
    };

    public NqlQuerySectionReporter(IEventStore eventStore)
    {
        _eventStore = eventStore;
    }

    public void Report(DiagnosticReport report)
    {
        foreach(var reportedQuery in Queries)
        {
            using var table = report.BeginTableSection(reportedQuery.Title);

            if (reportedQuery.ShowColumnNames) table.WriteRow(reportedQuery.Columns);
            // If a query throws, the using still disposes the open section, but the exception
            // leaves Report and the later queries in the list don't run.
            foreach (var row in _eventStore.Query(reportedQuery.Query))
            {
                table.WriteRow(row.ColumnValues);
            }
        }
    }

    public int Order { get; } = 32;
}
