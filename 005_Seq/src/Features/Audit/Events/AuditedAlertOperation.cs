/*
 * Audit category and operation names for alerts: create, update, remove and administrative
 * disable. Each operation string equals its identifier through nameof. Each is also tagged with
 * the Begin audit sequence and carries a Description attribute.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory(Category)]
static class AuditedAlertOperation
{
    [Description("Events relating to alerts.")]
    public const string Category = "Alert";

    [AuditSequence(AuditEventSequence.Begin), Description("An alert is created.")]
    public const string Create = nameof(Create);

    [AuditSequence(AuditEventSequence.Begin), Description("An alert is updated.")]
    public const string Update = nameof(Update);

    [AuditSequence(AuditEventSequence.Begin), Description("An alert is removed.")]
    public const string Remove = nameof(Remove);

    [AuditSequence(AuditEventSequence.Begin), Description("An alert is administratively disabled.")]
    public const string Disable = nameof(Disable);
}
