/*
 * Names the Integrity audit category's three operations: API use that would compromise system
 * integrity, actions forbidden by access control for an authenticated principal, and unexpected
 * server failures during HTTP API requests. All three are tagged Advise, and none is Begin or
 * Record.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Integrity")]
static class AuditedIntegrityOperation
{
    [Description("Events relating to security-relevant system integrity.")]
    public const string Category = "Integrity";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("An attempt to use the Seq HTTP API in a manner that would compromise system integrity.")]
    public const string ApiMisuse = "ApiMisuse";
    
    [AuditSequence(AuditEventSequence.Advise)]
    [Description("An attempt to perform actions that are forbidden by access control policy. Note that " +
                 "this does not include rejection of unauthenticated requests (these events are " +
                 "associated with an authenticated principal).")]
    public const string PermissionDenied = "PermissionDenied";

    [AuditSequence(AuditEventSequence.Advise)]
    [Description("An HTTP API request caused Seq to fail in an unexpected manner.")]
    public const string InternalServerError = "InternalServerError";
}
