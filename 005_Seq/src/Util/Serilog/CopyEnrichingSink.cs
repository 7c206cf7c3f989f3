/*
 * Sends each log event to a target sink as a fresh copy. The copy first passes through a private,
 * sink-less logger built from the given enrichment setup at Verbose level, so its enrichers add
 * properties to the copy only.
 */
using System;
using System.Linq;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Util.Serilog;

class CopyEnrichingSink : ILogEventSink
{
    private readonly ILogEventSink _target;
    private readonly Logger _enrichingPipeline;

    public CopyEnrichingSink(Func<LoggerEnrichmentConfiguration, LoggerConfiguration> enrich, ILogEventSink target)
    {
        _target = target;
        _enrichingPipeline = enrich(new LoggerConfiguration().MinimumLevel.Is(LogEventLevel.Verbose).Enrich).CreateLogger();
    }

    public void Emit(LogEvent logEvent)
    {
        // Copying the property list gives the enrichers a separate dictionary to change; the
        // incoming event's properties stay as they were.
        var copy = new LogEvent(
            logEvent.Timestamp,
            logEvent.Level,
            logEvent.Exception,
            logEvent.MessageTemplate,
            logEvent.Properties.Select(kv => new LogEventProperty(kv.Key, kv.Value)),
            logEvent.TraceId ?? default,
            logEvent.SpanId ?? default);

        _enrichingPipeline.Write(copy);
        _target.Emit(copy);
    }
}
