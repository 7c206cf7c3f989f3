/*
 * Holds one chart on a dashboard: a required id and title, an optional signal expression, the
 * queries it plots and its display size. Id and Title throw ArgumentException for null, empty or
 * whitespace values, both in the two-argument constructor and on any later assignment.
 */
using Seq.Server.Data.Shared;
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Dashboarding;

public class Chart
{
    string? _title;
    string? _id;

    /// <summary>
    /// Leaves Id and Title unassigned, so their getters return null until they are set.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public Chart() {}

    public Chart(string id, string title)
    {
        Title = title;
        Id = id;
    }

    public string Id { get => _id!; set => _id = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("An id is required.") : value; }

    public string Title { get => _title!; set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title is required."): value; }

    public SignalExpression? SignalExpression { get; set; }

    /// <summary>
    /// Used only for migration.
    /// </summary>
    [Obsolete("Used only for migration")]
    public List<string>? SignalIds { get; set; }

    public List<ChartQuery> Queries { get; set; } = new();

    public ChartDisplayStyle DisplayStyle { get; set; } = new();
}
