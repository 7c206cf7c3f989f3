/*
 * Enumerates the Data audit category's operations over stored events and metrics: searches,
 * SQL-style queries, metric definition, dimension and dimension value lookups, exports,
 * single-event reads and manual deletion. Each value equals its member name, and the category
 * constant repeats the attribute's "Data".
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Data")]
static class AuditedDataOperation
{
    [Description("Events relating to stored log, trace, and metric data.")]
    public const string Category = "Data";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A search within the event stream.")]
    public const string Search = "Search";
    
    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A SQL-style query over the event stream.")]
    public const string Query = "Query";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A metric definition search.")]
    public const string DefinitionSearch = "DefinitionSearch";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A metric dimension search.")]
    public const string DimensionSearch = "DimensionSearch";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A metric dimension value search.")]
    public const string DimensionValueSearch = "DimensionValueSearch";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("An event export.")]
    public const string Export = "Export";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("A request to retrieve a single event.")]
    public const string ReadSingle = "ReadSingle";

    /// <summary>
    /// ManualDelete is the only operation in this category tagged Record; every read-style
    /// operation above it is tagged Advise.
    /// </summary>
    [AuditSequence(AuditEventSequence.Record)]
    [Description("A manual deletion of events in the event stream.")]
    public const string ManualDelete = "ManualDelete";
}
