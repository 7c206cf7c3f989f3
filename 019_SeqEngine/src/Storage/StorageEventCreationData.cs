/*
 * Carries a timestamp and encoded document for an event with no arrival order yet; decoding for
 * temporary use builds a key with arrival order zero from the timestamp.
 */
using StructuredEvent = Seq.Engine.Structured.StructuredEvent;
using Flare;
using Seq.Engine.Flat;

namespace Seq.Engine.Storage;

public readonly struct StorageEventCreationData
{
    public StorageEventCreationData(DateTime utcTimestamp, byte[] doc)
    {
        UtcTimestamp = utcTimestamp;
        Document = doc;
    }

    public DateTime UtcTimestamp { get; }

    public byte[] Document { get; }
    
    public StructuredEvent ToEphemeralStructuredEvent() =>
        EventEncoder.Decode(new Key(StorageEvent.MakeKey(0L, UtcTimestamp)), Document);
}
