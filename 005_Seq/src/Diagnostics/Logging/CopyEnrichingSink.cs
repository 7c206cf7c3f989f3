using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Diagnostics.Logging;

/// <summary>
/// Wraps the target sink, enriching only a copy of the log event sent to that target.
/// </summary>
class CopyEnrichingSink(Func<LoggerEnrichmentConfiguration, LoggerConfiguration> enrich, ILogEventSink target) : ILogEventSink
{
   readonly ILogEventSink _target = target;
   /// <summary>
   /// Verbose minimum, so the pipeline filters nothing out before the enrichers run.
   /// </summary>
   readonly Logger _enrichingPipeline = enrich(new LoggerConfiguration()
      .MinimumLevel.Is(LogEventLevel.Verbose) // Enrichment pipeline should not restrict
      .Enrich)
      .CreateLogger();

   public void Emit(LogEvent logEvent) {
      // Run enrichers on a copy
      var enriched = new LogEvent(
         logEvent.Timestamp,
         logEvent.Level,
         logEvent.Exception,
         logEvent.MessageTemplate,
         logEvent.Properties.Select(kv => new LogEventProperty(kv.Key, kv.Value)),
         logEvent.TraceId.GetValueOrDefault(),
         logEvent.SpanId.GetValueOrDefault()
      );
      // This pipeline only runs enrichers on `enriched`. The copy then goes to the target.
      _enrichingPipeline.Write(enriched);

      _target.Emit(enriched);
   }
}
