/*
 * Declares the Feed audit category for app package feeds, with Begin-kind create, update and
 * remove operations whose values match their member names and recur in other categories.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Feed")]
static class AuditedFeedOperation
{
    [Description("Events relating to app (NuGet) package feeds.")]
    public const string Category = "Feed";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A package feed is created.")]
    public const string Create = "Create";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A package feed is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A package feed is removed.")]
    public const string Remove = "Remove";
}
