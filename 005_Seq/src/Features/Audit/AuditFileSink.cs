using System.IO;
using System.Text;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Compact;

namespace Seq.Features.Audit;

/// <summary>
/// Writes each audit event as one compact JSON line to a file stream that other sinks may share,
/// serialising their writes through a common monitor.
/// </summary>
sealed class AuditFileSink : ILogEventSink
{
    readonly object _sharedMonitor;
    readonly FileStream _file;
    readonly bool _flushToDisk;
    readonly ITextFormatter _formatter = new CompactJsonFormatter();
    /// <summary>
    /// Written without a byte-order mark, because one would otherwise land mid-file on every event.
    /// </summary>
    readonly Encoding _encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public AuditFileSink(FileStream file, object sharedMonitor, bool flushToDisk)
    {
        _file = file;
        _sharedMonitor = sharedMonitor;
        _flushToDisk = flushToDisk;
    }

    public void Emit(LogEvent logEvent)
    {
        // The event is rendered into memory first so that the shared lock is held only for the
        // copy and flush, not for the formatting.
        using var eventData = new MemoryStream();

        using (var eventDataWriter = new StreamWriter(eventData, _encoding, 1024, true))
            _formatter.Format(logEvent, eventDataWriter);

        // Once we have the output, lock access to the shared stream and write out the event.
        lock (_sharedMonitor)
        {
            // The whole event is copied under the lock, so lines from sinks sharing the file never
            // interleave.
            eventData.WriteTo(_file);

            // Force disk flush while holding the lock, so that process
            // shutdowns/kills don't leave auditing logs half-written.
            _file.Flush(_flushToDisk);
        }
    }
}
