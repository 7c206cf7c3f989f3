// Stand-in for the SerilogTracing package (not served here): starting activities on a logger, and
// the enricher that gives span events their elapsed time.
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace SerilogTracing;

public static class LoggerTracingExtensions
{
    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static LoggerActivity StartActivity(this ILogger logger, string messageTemplate, params object?[]? propertyValues)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(messageTemplate);
        return new LoggerActivity(logger, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Adds Elapsed, in milliseconds from SpanStartTimestamp to the event's timestamp, to span
    /// events.
    /// </summary>
    public static LoggerConfiguration WithSpanTimingMilliseconds(this LoggerEnrichmentConfiguration enrich)
    {
        ArgumentNullException.ThrowIfNull(enrich);
        return enrich.With(new SpanTimingEnricher());
    }

    sealed class SpanTimingEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent.Properties.TryGetValue(LoggerActivity.SpanStartTimestampPropertyName, out var start) &&
                start is ScalarValue { Value: DateTime startUtc })
            {
                var elapsed = (logEvent.Timestamp.UtcDateTime - startUtc).TotalMilliseconds;
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Elapsed", elapsed));
            }
        }
    }
}
