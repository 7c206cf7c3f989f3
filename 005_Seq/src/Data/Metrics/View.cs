using System.ComponentModel;
using Newtonsoft.Json;
using Seq.Data.Shared;
using Seq.Metastore.Documents;

namespace Seq.Data.Metrics;

/// <summary>
/// An shared metric visualization.
/// </summary>
[MetastoreDocument(RelaxedVersioning = true)]
public class View : Document, ISharableDocument, IVersionedDocument, IProtectableDocument, ITitledDocument
{
    /// <summary>
    /// The name of the view.
    /// </summary>
    public required string Title { get; set; }
    
    /// <summary>
    /// A descriptive summary of the view.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// A list of descriptive filters that are applied, in addition to any <see cref="DimensionFilters"/>,
    /// and selection constraints that are supplied at runtime.
    /// </summary>
    public List<DescriptiveFilter> Filters { get; set; } = [];

    /// <summary>
    /// The list of expressions that are applied to evaluate when grouping results.
    /// </summary>
    public List<string> GroupKeyExpressions { get; set; } = [];

    /// <summary>
    /// A set of dimension filters that must match (in an AND-like fashion) for a metric to be considered a match
    /// for inclusion in the results.
    /// </summary>
    public List<DimensionFilter> DimensionFilters { get; set; } = [];

    /// <summary>
    /// A list of metrics to display.
    /// </summary>
    public List<PinnedMetric> PinnedMetrics { get; set; } = [];

    /// <summary>
    /// If true, only users with `SharedDashboards` permission may modify the view.
    /// </summary>
    public bool IsProtected { get; set; }
    
    /// <summary>
    /// Used to track who owns the view.
    /// </summary>
    public string? OwnerId { get; set; }
    
    #region Versioning for ISharableDocument

    /// <summary>
    /// A version of 1 is left out when serialized, so older documents without the field read back
    /// as version 1.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(1), JsonConverter(typeof(DocumentVersionConverter))]
    public int Version { get; private set; }

    /// <explicitdoc/>
    int IVersionedDocument.Version { get => Version; set => Version = value; }

    #endregion
}
