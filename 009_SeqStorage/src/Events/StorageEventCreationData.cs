/*
 * Immutable input to EventStore.Add, carrying the timestamp, the event-type hash and the
 * serialized document; arrival order is assigned only on storage. Empty is the default value, with
 * a null document.
 */
using System;
using Seq.MemoryEncoding;

namespace Seq.Storage.Events
{
    public struct StorageEventCreationData
    {
        public static StorageEventCreationData Empty;

        public StorageEventCreationData(DateTime utcTimestamp, uint hash, byte[] doc)
        {
            UtcTimestamp = utcTimestamp;
            Hash = hash;
            Document = doc;
        }

        public DateTime UtcTimestamp { get; }
        public uint Hash { get; }
        public byte[] Document { get; }

        /// <summary>
        /// Keys the event with arrival order zero, for use before it has been stored.
        /// </summary>
        public Structured.StructuredEvent ToEphemeralStructuredEvent()
        {
            return new Structured.StructuredEvent(
                StorageEvent.MakeKey(0, UtcTimestamp),
                Hash,
                Serializer.Deserialize(Document));
        }
    }
}
