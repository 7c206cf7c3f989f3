/*
 * Writes one table section per entry in Queries, in array order, and fills each with the rows the
 * event store returns for that entry's query text. A header row built from the entry's Columns
 * comes first unless ShowColumnNames is false, as it is for the parameters entry.
 */
using Seq.Diagnostics.Reports;
using Seq.Engine.Events;

namespace Seq.Diagnostics.Reporters.NativeStorage;

public class NqlQuerySectionReporter : IDiagnosticReporter
{
    /// <summary>
    /// Columns are only header labels and do not shape the query, so their order must follow the
    /// select list to keep each heading over the right values.
    /// </summary>
    static readonly ReportedQuery[] Queries =
    [
        new ReportedQuery(
            "Native Storage Tasks",
            [
                "task_id",
                "description",
                "vertex_working_set_limit_bytes",
                "running_time_ms",
                "is_canceled",
                "owners"
            ],
            "select task_id, description, vertex_working_set_limit_bytes, running_time_ms, is_canceled, owners from sys_tasks order by task_id"),
        new ReportedQuery(
            "Native Storage Thread Pool",
            [
                "thread_id",
                "group_id",
                "state",
                "items_completed"
            ],
            "select thread_id, group_id, state, items_completed from sys_thread_pool_threads"),
        new ReportedQuery(
            "Native Storage Threads",
            [
                "thread_id",
                "name",
                "error"
            ],
            "select thread_id, name, error from sys_native_threads"),
        new ReportedQuery(
            "Native Storage Time Slice Cache",
            [
                "rowsets",
                "size_bytes"
            ],
            "select count(*), sum(rowset_size_bytes) from sys_rowset_cache"),
        new ReportedQuery(
            "Native Storage Parameters",
            [
                "parameter",
                "value"
            ],
            "select parameter, value from sys_params order by name",
            false)
    ];

    private readonly IEventStore _eventStore;

    public NqlQuerySectionReporter(IEventStore eventStore)
    {
        _eventStore = eventStore;
    }

    public void Report(DiagnosticReport report)
    {
        // The deconstruction follows the record's positional order: Title, Columns, Query,
        // ShowColumnNames.
        foreach (var (title, columns, query, showColumnNames) in Queries)
        {
            using var section = report.BeginTableSection(title);

            if (showColumnNames)
            {
                section.WriteRow(columns);
            }

            // Each row's ColumnValues is written as it comes, in the order the select list
            // produces.
            foreach (var row in _eventStore.Query(query))
            {
                section.WriteRow(row.ColumnValues);
            }
        }
    }

    public int Order => 32;

    /// <summary>
    /// ShowColumnNames defaults to true, so only entries that pass false leave out the header row.
    /// </summary>
    private readonly record struct ReportedQuery(
        string Title,
        string[] Columns,
        string Query,
        bool ShowColumnNames = true);
}
