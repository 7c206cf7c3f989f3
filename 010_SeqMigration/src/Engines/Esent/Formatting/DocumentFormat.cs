/*
 * Converts between stored event documents and StructuredEvent values. DocumentToEvent rebuilds an
 * event from its key parts, its hash and its serialized bytes. EventToDocument flattens an event
 * into a name-to-value dictionary and serializes it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Flare.Events;
using Flare.MemoryEncoding;
using Flare.Storage;

namespace Seq.Migration.Engines.Esent.Formatting
{
    static class DocumentFormat
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static StructuredEvent DocumentToEvent(long arrivalOrder, long utcTimestampTicks, uint hash, byte[] document)
        {
            var key = StorageEvent.MakeKey(arrivalOrder, utcTimestampTicks);

            // The deserialized root must be a dictionary; any other shape fails this cast.
            var content = (IReadOnlyDictionary<string, object>)Serializer.Deserialize(document, null);

            return new(key, hash, content);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] EventToDocument(StructuredEvent evt)
        {
            return Serializer.Serialize(MakeDocument(evt));
        }

        private static IReadOnlyDictionary<string, object> MakeDocument(StructuredEvent evt)
        {
            // Timestamp uses the round-trip "o" format, so full tick precision and the offset
            // survive as text.
            var result = new Dictionary<string, object>(5)
            {
                ["Timestamp"] = evt.UtcTimestamp.ToString("o"),
                ["Level"] = evt.Level,
                ["Message"] = evt.Message,
            };

            // Casting to object forces a reference check, so only the shared empty instance is
            // left out. A distinct but empty properties object is still written.
            if ((object)evt.Properties != SchematicProperties.Empty)
                result.Add("Properties", evt.Properties);

            if (evt.Renderings != null)
                result.Add("Renderings", evt.Renderings);

            if (evt.Exception != null)
                result.Add("Exception", evt.Exception);

            if (evt.MessageTemplate != null)
                result.Add("MessageTemplate", evt.MessageTemplate);

            return result;
        }
    }
}
