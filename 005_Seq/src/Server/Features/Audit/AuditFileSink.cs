/*
 * Formats each event as compact JSON into a private buffer outside the lock, then appends it whole
 * to the file under a monitor shared with sibling sinks, flushing through to disk when requested.
 */
using System.Text;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Seq.Server.Features.Audit;
sealed class AuditFileSink(FileStream file, object sharedMonitor, bool flushToDisk) : ILogEventSink
{
    readonly CompactJsonFormatter _formatter = new();
    readonly Encoding _encoding = new UTF8Encoding(false);

    public void Emit(LogEvent logEvent)
    {
        using var buffer = new MemoryStream();
        using (var writer = new StreamWriter(buffer, _encoding, 1024, true))
            _formatter.Format(logEvent, writer);

        lock (sharedMonitor)
        {
            buffer.WriteTo(file);
            file.Flush(flushToDisk);
        }
    }
}
