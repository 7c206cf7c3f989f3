/*
 * Lists the Dashboard audit category and its create, update and remove operations, all tagged
 * Begin; the same strings, such as "Create", also appear in other categories' classes.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Dashboard")]
static class AuditedDashboardOperation
{
    [Description("Events relating to dashboards.")]
    public const string Category = "Dashboard";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A dashboard is created.")]
    public const string Create = "Create";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A dashboard is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A dashboard is removed.")]
    public const string Remove = "Remove";
}
