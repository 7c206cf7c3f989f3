// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): one event as it is handed to a reactor.
namespace Seq.Apps;

public class Event<TData>
{
    public Event(string id, uint eventType, DateTime timestampUtc, TData data)
    {
        Id = id;
        EventType = eventType;
        TimestampUtc = timestampUtc;
        Data = data;
    }

    public string Id { get; }
    public uint EventType { get; }
    public DateTime TimestampUtc { get; }
    public TData Data { get; }
}
