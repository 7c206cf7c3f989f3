using System.Collections.Generic;

namespace Seq.Api.Internal.Model.Telemetry
{
    /// <summary>
    /// Specifies the name and data of a telemetry event.
    /// </summary>
    public class UsageTelemetryEventPart
    {
        /// <summary>
        /// The name of the telemetry event that has occurred.
        /// </summary>
        public string TelemetryEventName { get; set; }

        /// <summary>
        /// Extra numeric data associated with the telemetry event.
        /// </summary>
        public Dictionary<string, decimal> TelemetryEventData { get; set; }
    }
}
