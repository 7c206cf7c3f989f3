using System.Collections.Generic;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Diagnostics.Logging;

/// <summary>
/// Keeps the most recent events, up to a fixed capacity, for reading back in arrival order.
/// </summary>
class InMemorySink : ILogEventSink, ILogBufferReader
{
    readonly int _capacity;
    readonly Queue<LogEvent> _events = new();
    readonly object _sync = new();

    public InMemorySink(int capacity)
    {
        _capacity = capacity;
    }

    public void Emit(LogEvent logEvent)
    {
        lock (_sync)
        {
            _events.Enqueue(logEvent);
            while (_events.Count > _capacity)
                _events.Dequeue();
        }
    }

    public IEnumerable<LogEvent> Read()
    {
        lock (_sync)
        {
            return _events.ToArray();
        }
    }
}
