/*
 * Declares the View audit category for metrics views, with Begin-kind create, update and remove
 * operations whose values match their member names.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("View")]
static class AuditedViewOperation
{
    [Description("Events relating to Seq metrics views.")]
    public const string Category = "View";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A view is created.")]
    public const string Create = "Create";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A view is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A view is removed.")]
    public const string Remove = "Remove";
}
