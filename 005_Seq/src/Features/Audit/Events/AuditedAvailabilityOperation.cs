/*
 * Declares the Availability category and its one operation, a Record-kind request to take the
 * current leader node offline.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Availability")]
static class AuditedAvailabilityOperation
{
    [Description("Events relating to system availability.")]
    public const string Category = "Availability";

    [AuditSequence(AuditEventSequence.Record)]
    [Description("A request is made to take the current leader node offline.")]
    public const string TakeOffline = "TakeOffline";
}
