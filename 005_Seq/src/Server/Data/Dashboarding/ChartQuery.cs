/*
 * Describes one query within a chart: what it measures, which signal it draws from, and how
 * results are filtered, grouped, ordered, limited and displayed. ToString joins these parts into
 * query-like text in a fixed clause order.
 */
using Seq.Server.Data.Shared;
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Dashboarding;

public class ChartQuery : Downgradable
{
    string _id;
    MeasurementDisplayStyle _displayStyle = new();

    [Obsolete("Persistence constructor")]
    public ChartQuery() { }

    public ChartQuery(string id)
    {
        Id = id;
    }

    public string Id
    {
        get => _id;
        set => _id = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("An id is required.") : value;
    }

    public string? Where { get; set; }

    public SignalExpression? SignalExpression { get; set; }
    public List<Column> Measurements { get; set; } = new();
    public List<string> GroupBy { get; set; } = new();

    public MeasurementDisplayStyle DisplayStyle
    {
        get => _displayStyle;
        set => _displayStyle = value ?? throw new ArgumentNullException(nameof(value));
    }
    public List<string> OrderBy { get; set; } = new();
    public int? Limit { get; set; }
    public string? Having { get; set; }

    /// <summary>
    /// Each clause is appended only when it is set, in the order from, where, group by, having,
    /// order by, limit. For example, a single measurement rendering as count(*), Where "A = 1",
    /// GroupBy [Host] and Limit 10 produce "count(*) where A = 1 group by Host limit 10".
    /// </summary>
    public override string ToString()
    {
        var combinedMeasurementsText = string.Join(", ", Measurements);
        if (SignalExpression != null)
            combinedMeasurementsText += $" from {SignalExpression}";
        if (Where != null)
            combinedMeasurementsText += $" where {Where}";
        if (GroupBy.Count > 0)
            combinedMeasurementsText += $" group by {string.Join(", ", GroupBy)}";
        if (Having != null)
            combinedMeasurementsText += $" having {Having}";
        if (OrderBy.Count > 0)
            combinedMeasurementsText += $" order by {string.Join(", ", OrderBy)}";
        if (Limit != null)
            combinedMeasurementsText += $" limit {Limit}";

        return combinedMeasurementsText;
    }
}
