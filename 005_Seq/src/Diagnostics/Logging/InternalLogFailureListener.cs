/*
 * Adds events that internal logging dropped for good to a server metric, then forwards every
 * failure, counted or not, to Serilog's SelfLog listener.
 */
using Seq.Diagnostics.Metrics;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Seq.Diagnostics.Logging;

sealed class InternalLogFailureListener : ILoggingFailureListener
{
   public void OnLoggingFailed(object? sender, LoggingFailureKind kind, string message,
      IReadOnlyCollection<LogEvent>? events, Exception? exception)
   {
      // Temporary failures are not counted as drops.
      if (kind != LoggingFailureKind.Temporary
          && events is not null) {
         ServerMetrics.DroppedInternalLogEvents.Add(events.Count);
      }

      SelfLog.FailureListener.OnLoggingFailed(sender, kind, message, events, exception);
   }
}
