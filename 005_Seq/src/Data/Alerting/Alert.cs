/*
 * Defines a persisted alert. The main constructor and the Title, Having, TimeGrouping and
 * SuppressionTime setters reject blank or out-of-range values, but the parameterless persistence
 * constructor skips those checks. The where clause changes through UpdateWhereClause, which issues
 * a new IndexId whenever the text differs. RequiresIndex combines Where, DataSource and IndexId to
 * decide whether a stream index is needed. Version has a private setter and is written through the
 * IVersionedDocument interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Seq.Data.Shared;
using Seq.Data.Signals.Expressions;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Serilog.Events;

namespace Seq.Data.Alerting;

[MetastoreDocument(RelaxedVersioning = true)]
public class Alert : Document, ISharableDocument, IVersionedDocument
{
    string _title;
    string _where;
    string _having;
    TimeSpan _timeGrouping;
    TimeSpan _suppressionTime;
    public List<CrossJoinLateral> Joins { get; set; } = [];
    public List<GroupingColumn> GroupBy { get; } = [];
    public List<Column> Select { get; } = [];
    public List<EventProperty> NotificationProperties { get; } = [];
    public List<NotificationChannel> NotificationChannels { get; } = [];

    [Obsolete("Persistence constructor.")]
    public Alert()
    {
        // Leaves title and having null without the non-blank checks applied elsewhere, so they
        // hold no valid values until assigned.
        _having = null!;
        _title = null!;
    }

    public Alert(string title, TimeSpan timeGrouping, IEnumerable<Column> select, string having, DataSource dataSource, IEnumerable<CrossJoinLateral> joins)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("A title is required.", nameof(title));
        if (string.IsNullOrWhiteSpace(having))
            throw new ArgumentException("A `having` clause is required.", nameof(having));
        // Columns are copied into Select before the emptiness check, so an empty sequence fails
        // with the third error once title and having have passed.
        foreach (var column in select)
            Select.Add(column);
        if (!Select.Any())
            throw new ArgumentException("At least one `select` column must be specified.");
        _title = title;
        _having = having;
        // Goes through the setter, so a zero or negative grouping throws here.
        TimeGrouping = timeGrouping;
        // Each new alert gets its own IndexId, but Where stays null, so RequiresIndex is false
        // until UpdateWhereClause sets a non-blank clause.
        IndexId = Guid.NewGuid();
        DataSource = dataSource;
        Joins = joins.ToList();
    }

    public string Title
    {
        get => _title;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A title is required.");
            _title = value;
        }
    }

    public string? Description { get; set; }
    public string OwnerId { get; set; }

    /// <summary>
    /// With Ignore and a default of 1, Version is left out of serialized JSON when it equals 1.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(1)]
    [JsonConverter(typeof(DocumentVersionConverter))]
    public new int Version { get; private set; }

    int IVersionedDocument.Version
    {
        get => Version;
        set => Version = value;
    }

    public bool IsProtected { get; set; }

    public bool IsDisabled { get; set; }

    public SignalExpression SignalExpression { get; set; }

    public DataSource DataSource { get; set; }

    public string Where
    {
        get { return _where; }
        [Obsolete("Persistence only")]
        set { _where = value; }
    }

    public TimeSpan TimeGrouping
    {
        get { return _timeGrouping; }
        set
        {
            if (value <= TimeSpan.Zero)
                throw new ArgumentException("A positive, nonzero time grouping is required.");
            _timeGrouping = value;
        }
    }

    public string Having
    {
        get { return _having; }
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A `having` clause is required.");
            _having = value;
        }
    }

    public LogEventLevel NotificationLevel { get; set; }

    public TimeSpan SuppressionTime
    {
        get { return _suppressionTime; }
        set
        {
            // Unlike TimeGrouping, zero is accepted here; only negative spans throw.
            if (value < TimeSpan.Zero)
                throw new ArgumentException("A non-negative suppression time is required.");
            _suppressionTime = value;
        }
    }

    public Guid IndexId { get; set; }

    [JsonIgnore]
    public bool RequiresIndex => !string.IsNullOrWhiteSpace(Where) && DataSource == DataSource.Stream && IndexId != Guid.Empty;

    public void UpdateWhereClause(string where)
    {
        // String equality is ordinal. Passing the same text again keeps the IndexId, while any
        // change, including null to a clause, generates a new one.
        if (where != Where)
            IndexId = Guid.NewGuid();

        Where = where;
    }
}
