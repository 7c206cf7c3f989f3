using Seq.Metastore.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Shared;

namespace Seq.Data.Signals;

/// <summary>
/// A signal whose IndexId changes only when its filter expressions change.
/// </summary>
public class Signal : Document, ISharableDocument, IVersionedDocument, IProtectableDocument, ITitledDocument
{
    /// <summary>
    /// Prior to this version, clients have set the Version property before saving edits; it is app-managed. Starting from version 1,
    /// the server tracks the version number and no edits are allowed when the supplied version and the document version are not the
    /// same.
    /// </summary>
    public int Version { get; set; } = 1;

    string? _title;

    /// <summary>
    /// Constructor for persistence only.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public Signal()
    {
    }

    /// <summary>
    /// Starts with no filters. UpdateFilters still runs, so a new signal always gets an IndexId.
    /// </summary>
    public Signal(string title)
        : this(title, Enumerable.Empty<DescriptiveFilter>())
    {
    }

    public Signal(
        string title,
        IEnumerable<DescriptiveFilter> filters)
    {
        Title = title;
        Columns = new List<SignalColumn>();
        UpdateFilters(filters);
    }

    public string? Title
    {
        get { return _title; }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title is required");
            _title = value;
        }
    }

    public string? Description { get; set; }

    /// <summary>
    /// Write through UpdateFilters, which keeps IndexId consistent. The setter is only for
    /// persistence.
    /// </summary>
    List<DescriptiveFilter>? _filters;

    public List<DescriptiveFilter>? Filters
    {
        get { return _filters; }
        [Obsolete("Persistence only")]
        set { _filters = value; }
    }

    public List<SignalColumn> Columns { get; set; } = new();
    
    /// <summary>
    /// No longer used; replaced by <see cref="Grouping"/>.
    /// </summary>
    [Obsolete("Migration only")]
    public List<TaggedProperty>? TaggedProperties { get; set; }
    
    public bool IsProtected { get; set; }
    
    public SignalGrouping Grouping { get; set; }
    
    public string? ExplicitGroupName { get; set; }
    
    /// <summary>
    /// Null when indexing of the signal is suppressed.
    /// </summary>
    public Guid? IndexId { get; set; }

    public bool RequiresIndex => Filters is { Count: > 0 } && IndexId is { } indexId && indexId != Guid.Empty;

    public string? OwnerId { get; set; }
    
    public void UpdateFilters(IEnumerable<DescriptiveFilter> newFilters)
    {
        var oldFilters = Filters;
        // A null argument is caught after the null-conditional ToList, which is why the check
        // follows it.
        var filters = newFilters?.ToList();
        if (filters == null) throw new ArgumentNullException("newFilters");
        Filters = filters;

        // When the filters change, the signal is given a new index id.
        if (oldFilters == null || !oldFilters.Select(f => f.Filter).SequenceEqual(Filters.Select(f => f.Filter)))
            IndexId = Guid.NewGuid();
    }
}
