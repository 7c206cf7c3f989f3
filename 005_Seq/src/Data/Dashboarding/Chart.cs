/*
 * Describes one dashboard chart: a required id and title, an optional description and signal
 * expression, its queries and a display style. The Id and Title setters throw ArgumentException on
 * null, empty or whitespace values, so the two-argument constructor rejects blank input. The
 * parameterless constructor leaves both unset, and their getters return null until something
 * assigns them.
 */
using Seq.Metastore.Documents;
using Seq.Data.Signals.Expressions;

namespace Seq.Data.Dashboarding
{
    public class Chart
    {
        string? _title;

        [Obsolete("Persistence constructor")]
        public Chart()
        {
        }

        public Chart(string id, string title)
        {
            Title = title;
            Id = id;
        }

        public SignalExpression? SignalExpression { get; set; }
        
        // Retained for migration purposes
        [Obsolete("Used only for migration")]
        public List<string>? SignalIds { get; set; }

        string? _id;

        public string Id
        {
            get => _id!;
            set => _id = string.IsNullOrWhiteSpace(value)
                ? throw new ArgumentException("An id is required.")
                : value;
        }

        public string? Description { get; set; }

        public string Title
        {
            get => _title!;
            set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title is required.") : value;
        }

        public List<ChartQuery> Queries { get; set; } = [];

        public ChartDisplayStyle DisplayStyle { get; set; } = new();
    }
}
