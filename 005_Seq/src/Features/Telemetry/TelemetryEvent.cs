/*
 * Turns a log event into a form fit for telemetry. The timestamp is converted to UTC, the
 * exception is replaced with a TelemetryException summary, and the message template is kept. Every
 * property name survives, but each value is nulled except SourceContext.
 */
using System.Linq;
using Serilog.Events;

namespace Seq.Features.Telemetry;

static class TelemetryEvent
{
    public static LogEvent FromLogEvent(LogEvent logEvent)
    {
        return new LogEvent(
            logEvent.Timestamp.ToUniversalTime(), logEvent.Level,
            logEvent.Exception != null ? TelemetryException.FromException(logEvent.Exception) : null,
            logEvent.MessageTemplate,
            logEvent.Properties
                // Property values are removed; only logging context is retained.
                .Select(kv => new LogEventProperty(kv.Key, kv.Key == "SourceContext" ? kv.Value : new ScalarValue(null))));
    }
}
