/*
 * Declares the Signal audit category with Begin-kind create, update and remove operations; each
 * value equals its member name, the same strings other categories use.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Signal")]
static class AuditedSignalOperation
{
    [Description("Events relating to Seq signals.")]
    public const string Category = "Signal";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A signal is created.")]
    public const string Create = "Create";
    
    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A signal is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A signal is removed.")]
    public const string Remove = "Remove";
}
