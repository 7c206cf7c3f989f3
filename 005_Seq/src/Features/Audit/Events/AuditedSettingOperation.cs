/*
 * Lists the Setting audit category: updates to runtime system settings and to telemetry settings,
 * and tests of proposed authentication settings. All three are tagged Begin, even though the test
 * is described as not applying anything.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Setting")]
static class AuditedSettingOperation
{
    [Description("Events relating to runtime-modifiable system settings.")]
    public const string Category = "Setting";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("A system setting is updated.")]
    public const string Update = "Update";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("Telemetry settings were updated.")]
    public const string TelemetryUpdate = "TelemetryUpdate";

    [AuditSequence(AuditEventSequence.Begin)]
    [Description("Proposed authentication settings are tested, without being applied.")]
    public const string TestAuthenticationSettings = "TestAuthenticationSettings";
}
