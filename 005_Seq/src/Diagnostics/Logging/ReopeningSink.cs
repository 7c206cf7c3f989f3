using Seq.Engine.Time;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Seq.Diagnostics.Logging;

// Construct a sink via a factory function, and dispose it and create a new one on error.
sealed class ReopeningSink : ILogEventSink, IDisposable, ILoggingFailureListener
{
   readonly Func<ILogEventSink> _open;
   readonly TimeSpan _reopenInterval;
   readonly ILoggingFailureListener _failureListener;
   readonly IClock _clock;

   ILogEventSink _sink;
   Instant? _lastReopened;

   /// <summary>
   /// Whether the wrapped sink failed while processing the current log event.
   /// </summary>
   bool _failed;

   public ReopeningSink(IClock clock, Func<ILogEventSink> open, TimeSpan reopenInterval, ILoggingFailureListener? failureListener = null)
   {
      _clock = clock;
      _open = open;
      _reopenInterval = reopenInterval;
      _failureListener = failureListener ?? SelfLog.FailureListener;
      _sink = Open();
   }

   public void Emit(LogEvent logEvent) {
      // This is reset per event. It is set either by a thrown exception or by a permanent failure
      // that the wrapped sink reports through OnLoggingFailed during Emit.
      _failed = false;

      try {
         _sink.Emit(logEvent);
      }
      catch {
         _failed = true;
         throw;
      }
      finally {
         // The reopen runs in finally, so it happens before the exception propagates. The
         // exception is still rethrown to the caller.
         if (_failed)
            ReopenIfDue();
      }
   }

   /// <summary>
   /// Replaces the wrapped sink, provided the reopen interval has elapsed since the last replacement.
   /// </summary>
   void ReopenIfDue() {
      var now = _clock.MonotonicNow;
      // Throttled on the monotonic clock. For example, with a 10 s interval and a reopen at 100 s,
      // a failure at 105 s keeps the current sink and one at 110 s replaces it.
      if (_lastReopened is { } lastReopened && now.AsTimeSinceEpoch() - lastReopened.AsTimeSinceEpoch() < _reopenInterval)
         return;

      _lastReopened = now;

      SelfLog.WriteLine("The wrapped sink failed; reopening it");

      Close();
      _sink = Open();
   }

   ILogEventSink Open() {
      var sink = _open();
      (sink as ISetLoggingFailureListener)?.SetFailureListener(this);
      return sink;
   }

   void Close()
   {
      try
      {
         (_sink as IDisposable)?.Dispose();
      }
      catch (Exception ex)
      {
         // Dispose errors are swallowed, so a broken sink never blocks opening its replacement.
         SelfLog.WriteLine("The wrapped sink could not be closed cleanly: {0}", ex);
      }
   }

   /// <inheritdoc />
   public void OnLoggingFailed(object? sender, LoggingFailureKind kind, string message,
      IReadOnlyCollection<LogEvent>? events, Exception? exception)
   {
      // Only permanent failures trigger a reopen. Every failure is still passed on.
      if (kind != LoggingFailureKind.Temporary)
         _failed = true;

      _failureListener.OnLoggingFailed(sender, kind, message, events, exception);
   }

   public void Dispose() => Close();
}
