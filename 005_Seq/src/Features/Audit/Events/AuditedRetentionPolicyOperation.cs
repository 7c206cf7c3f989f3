/*
 * Declares the RetentionPolicy audit category with create, update and remove operations, all
 * tagged Begin, whose string values match their member names and are shared with other categories.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("RetentionPolicy")]
static class AuditedRetentionPolicyOperation
{
    [Description("Events relating to retention policies.")]
    public const string Category = "RetentionPolicy";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A retention policy is created.")]
    public const string Create = "Create";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A retention policy is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A retention policy is removed.")]
    public const string Remove = "Remove";
}
