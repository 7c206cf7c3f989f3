/*
 * Holds an alert definition as a stored document: a title, select columns, optional grouping
 * columns, a having clause, a time grouping, a where filter, an optional signal expression and
 * notification settings. The main constructor and the property setters enforce its rules: a
 * non-blank title and having clause, at least one select column, a positive time grouping and a
 * non-negative suppression time. IndexId gets a fresh Guid on construction and is replaced by
 * UpdateWhereClause whenever the filter actually changes, so IndexId changes exactly when the
 * where clause does. The Where setter is marked for persistence only, which leaves
 * UpdateWhereClause as the path for changing the filter.
 */
using Newtonsoft.Json;
using Serilog.Events;
using Seq.Server.Data.Shared;
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Alerting;

public class Alert : Document, ISharableDocument
{
    string? _title, _having;
    TimeSpan _timeGrouping, _suppressionTime;
    string? _where;

    public int Version { get; set; } = 1;

    public List<GroupingColumn> GroupBy { get; } = new List<GroupingColumn>();

    public List<Column> Select { get; } = new List<Column>();

    public List<EventProperty> NotificationProperties { get; } = new List<EventProperty>();

    public List<NotificationChannel> NotificationChannels { get; } = new List<NotificationChannel>();
    
    /// <summary>
    /// For persistence only.
    /// </summary>
    [Obsolete("Persistence constructor.")]
    public Alert()
    {
        // The persistence constructor skips all validation; null! only quiets nullable warnings,
        // so Title and Having read as null until deserialization fills them.
        _having = null!;
        _title = null!;
    }

    public Alert(
        string? title, 
        TimeSpan timeGrouping, 
        IEnumerable<Column> select, 
        string? having)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("A title is required.", nameof(title));

        if (string.IsNullOrWhiteSpace(having))
            throw new ArgumentException("A `having` clause is required.", nameof(having));

        // Columns are copied first so the check below tests what was actually added; an empty
        // sequence throws even when title and having are valid.
        foreach (var column in select)
            Select.Add(column);

        if (!Select.Any())
            throw new ArgumentException("At least one `select` column must be specified.");
        
        _title = title!;
        _having = having!;
        // Assigning through the property applies its rule, so TimeSpan.Zero or a negative grouping
        // throws here.
        TimeGrouping = timeGrouping;
        IndexId = Guid.NewGuid();
    }

    public string Title
    {
        get
        {
            return _title!;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title is required.");
            _title = value;
        }
    }

    public string? Description { get; set; }
    public string? OwnerId { get; set; }
    public bool IsProtected { get; set; }
    public bool IsDisabled { get; set; }
    
    public SignalExpression? SignalExpression { get; set; }

    public string? Where
    {
        get
        {
            return _where;
        }
        [Obsolete("Persistence only")]
        set
        {
            _where = value;
        }
    }

    public TimeSpan TimeGrouping
    {
        get
        {
            return _timeGrouping;
        }
        set
        {
            // For example, one minute passes, while TimeSpan.Zero and any negative span throw.
            if (value <= TimeSpan.Zero) throw new ArgumentException("A positive, nonzero time grouping is required.");
            _timeGrouping = value;
        }
    }

    public string Having
    {
        get
        {
            return _having!;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A `having` clause is required.");
            _having = value;
        }
    }

    public LogEventLevel NotificationLevel { get; set; }

    public TimeSpan SuppressionTime
    {
        get
        {
            return _suppressionTime;
        }
        set
        {
            // Unlike TimeGrouping, zero is accepted here and means no suppression time.
            if (value < TimeSpan.Zero) throw new ArgumentException("A non-negative suppression time is required.");
            _suppressionTime = value;
        }
    }

    public Guid IndexId { get; set; }

    public void UpdateWhereClause(string @where)
    {
        // String != is an ordinal comparison, so "A" to "A" keeps the IndexId, while "A" to "a",
        // "A" to "B" or null to "A" each get a new Guid.
        if (@where != Where)
            IndexId = Guid.NewGuid();
        
        Where = @where;
    }
}
