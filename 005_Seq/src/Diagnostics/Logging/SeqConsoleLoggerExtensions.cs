/*
 * Adds a themed console sink that splits events into ordinary log events and completed spans.
 * Ordinary events use the plain template. Span events pass through a copy-enriching wrapper that
 * adds the span duration in milliseconds for the span template's {Elapsed}, so the event seen by
 * other sinks is left unchanged.
 */
using SerilogTracing;

using Serilog;
using Serilog.Configuration;
using Serilog.Events;

using Serilog.Sinks.SystemConsole.Themes;

using Seq.Util.Collections;

namespace Seq.Diagnostics.Logging;

static class SeqConsoleLoggerExtensions
{
   const string LogOutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";
   const string SpanOutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} ({Elapsed:0.###} ms){NewLine}{Exception}";

   public static LoggerConfiguration SeqConsole(this LoggerSinkConfiguration writeTo, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose) {
      // Based on the literate theme, with gray null and boolean literals, and cyan scalars
      var styles = SystemConsoleTheme.Literate.Styles.Copy();
      // The chained assignment gives booleans and nulls the same gray style.
      styles[ConsoleThemeStyle.Boolean] = styles[ConsoleThemeStyle.Null] = new SystemConsoleThemeStyle { Foreground = ConsoleColor.Gray };
      styles[ConsoleThemeStyle.Scalar] = new SystemConsoleThemeStyle { Foreground = ConsoleColor.Cyan };
      var consoleTheme = new SystemConsoleTheme(styles);

      // The two conditions are exact complements, so each event reaches exactly one of the two
      // console writes.
      return writeTo
         .Conditional(le => !IsSpan(le),
            wt => wt.Console(restrictedToMinimumLevel, LogOutputTemplate, theme: consoleTheme))
         .WriteTo.Conditional(IsSpan, wt => wt.EnrichCopy(
                  enrich: e => e.WithSpanTimingMilliseconds(),
                  configureTarget: target => target.Console(restrictedToMinimumLevel, SpanOutputTemplate, theme: consoleTheme)
               )
            );
   }

   /// <summary>
   /// An event counts as a span only if it has both trace and span ids and a SpanStartTimestamp
   /// holding a DateTime scalar. A missing or differently typed timestamp sends it to the plain
   /// template.
   /// </summary>
   static bool IsSpan(LogEvent logEvent) =>
      logEvent is not null
      && logEvent.TraceId.HasValue
      && logEvent.SpanId.HasValue
      && logEvent.Properties.TryGetValue("SpanStartTimestamp", out var startValue)
      && startValue is ScalarValue { Value: DateTime };

   static void EnrichCopy(this LoggerSinkConfiguration loggerSinkConfiguration, Func<LoggerEnrichmentConfiguration, LoggerConfiguration> enrich, Action<LoggerSinkConfiguration> configureTarget) {
      var enrichingWrite = LoggerSinkConfiguration.Wrap(target => new CopyEnrichingSink(enrich, target), configureTarget);
      loggerSinkConfiguration.Sink(enrichingWrite);
   }
}
