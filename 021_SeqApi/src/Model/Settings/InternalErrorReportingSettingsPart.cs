/*
 * Holds two enablement flags and a reply email string for error reporting.
 */
namespace Seq.Api.Model.Settings {
    public class InternalErrorReportingSettingsPart {
        public bool InternalErrorReportingEnabled { get; set; }

        public string ReplyEmail { get; set; }

        public bool UsageTelemetryEnabled { get; set; }
    }
}
