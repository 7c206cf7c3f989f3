using Seq.Data.Shared;
using Seq.Data.Signals.Expressions;
using Seq.Metastore.Documents;

namespace Seq.Data.Dashboarding
{
    /// <summary>
    /// A chart's query, made of the parts of a Data Explorer query.
    /// </summary>
    public class ChartQuery : Downgradable
    {
        [Obsolete("Persistence constructor")]
        public ChartQuery()
        {
        }

        public ChartQuery(string id)
        {
            Id = id;
        }

        string? _id;

        public string Id
        {
            get => _id!;
            set => _id = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("An id is required.") : value;
        }

        public DataSource? DataSource { get; set; }

        public SignalExpression? SignalExpression { get; set; }

        public string? Where { get; set; }

        public List<Column> Measurements { get; set; } = [];

        MeasurementDisplayStyle _displayStyle = new();

        public MeasurementDisplayStyle DisplayStyle
        {
            get => _displayStyle;
            // Null is rejected, so DisplayStyle is never null once it has been set.
            set => _displayStyle = value ?? throw new ArgumentNullException(nameof(value));
        }

        // Maps to a Data Explorer "group by" expression; for example `@Level, Numeric(Length(@Message), 20)`
        // Maps directly to the name of an expression or column defined elsewhere in the query; for example,
        // `Length(@Message)`
        public List<string> GroupBy { get; set; } = [];

        // Maps to a Data Explorer "with" expression.
        public List<CrossJoinLateral> Joins { get; set; } = [];

        // Maps to a Data Explorer "order by" clause; for example, `Peak(Description) desc`, `@Timestamp asc`
        public List<string> OrderBy { get; set; } = [];

        public int? Limit { get; set; }

        public string? Having { get; set; }

        /// <summary>
        /// Produces readable query text in clause order. For example: "count(*) from S where A
        /// group by B having C order by D desc limit 10". Empty or null parts are omitted.
        /// </summary>
        public override string ToString()
        {
            var result = string.Join(", ", Measurements);

            if (SignalExpression != null)
                result += $" from {SignalExpression}";

            if (Where != null)
                result += " where " + Where;

            if (GroupBy.Count != 0)
                result += $" group by {string.Join(", ", GroupBy)}";

            if (Having != null)
                result += " having " + Having;

            if (OrderBy.Count != 0)
                result += $" order by {string.Join(", ", OrderBy)}";

            if (Limit.HasValue)
                result += $" limit {Limit}";

            return result;
        }
    }
}
