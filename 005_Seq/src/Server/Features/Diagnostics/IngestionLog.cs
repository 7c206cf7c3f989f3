/*
 * Provides a static logger that accepts every level. It keeps events in an in-memory sink created
 * with a capacity of 100 for Read, and forwards them to the global Serilog logger.
 */
using System.Collections.Generic;
using Seq.Engine.Storage;
using Serilog;
using Serilog.Events;

namespace Seq.Server.Features.Diagnostics;
static class IngestionLog
{
    const int Capacity = 100;
    static readonly InMemorySink _sink;

    static IngestionLog()
    {
        _sink = new InMemorySink(Capacity);
        // The global logger is captured once, when this type is first used.
        Log = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Sink(_sink)
            .WriteTo.Logger(Serilog.Log.Logger)
            .CreateLogger();
    }

    public static ILogger Log { get; }
    
    public static IEnumerable<LogEvent> Read() => _sink.Read();
}
