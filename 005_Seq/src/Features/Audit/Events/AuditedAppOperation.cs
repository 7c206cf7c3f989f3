/*
 * Names the audit operations for app packages and running app instances. Each operation is a
 * string constant equal to its member name, tagged with an audit sequence kind and a description
 * that can be read through reflection. The class also carries a Category constant whose value,
 * "App", matches its AuditEventCategory attribute.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("App")]
static class AuditedAppOperation
{
    [Description("Events relating to hosted Seq apps.")]
    public const string Category = "App";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("An app package is installed.")]
    public const string Install = "Install";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("An app package is updated.")]
    public const string UpdatePackage = "UpdatePackage";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("An app package is uninstalled.")]
    public const string Uninstall = "Uninstall";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("An app instance is created and started.")]
    public const string Start = "Start";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("An app instance is updated.")]
    public const string UpdateInstance = "UpdateInstance";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("An app instance is stopped and removed")]
    public const string Stop = "Stop";

    /// <summary>
    /// Every other operation in this class is tagged Begin, but manually invoking a running
    /// instance is tagged Record.
    /// </summary>
    [AuditSequence(AuditEventSequence.Record)]
    [Description("An event is manually sent to a running app instance.")]
    public const string Invoke = "Invoke";
}
