using System;
using System.Collections.Generic;
using Flare.MemoryEncoding;
using Flare.Storage;
using Flare.Storage.Formatting;

namespace Flare.Events
{
    /// <summary>
    /// An event as held in memory. It sorts by its key, which packs the UTC timestamp and the
    /// arrival order (see <see cref="StorageEvent.MakeKey(long, long)"/>).
    /// </summary>
    public class StructuredEvent : IComparable<StructuredEvent>
    {
        public static StructuredEvent Empty { get; } = WithProperties(SchematicProperties.Empty);

        readonly IReadOnlyDictionary<string, object?>? _document;

        /// <summary>
        /// Reads the event's own fields out of its stored CLEF-like document.
        /// </summary>
        public StructuredEvent(Guid key, uint hash, IReadOnlyDictionary<string, object?> document)
            : this(key, hash, DocumentFormat.EventFromClefMinus(document!, 0, default, null))
        {
            _document = document;
        }

        StructuredEvent(Guid key, uint hash, StructuredEvent fields)
            : this(key, hash, null, fields.Level, fields.Exception, fields.Message, fields.MessageTemplate, fields.Properties, fields.Renderings)
        {
        }

        public StructuredEvent(long arrivalOrder, DateTime utcTimestamp, uint eventType, string? level, string? exception,
            string? message, string? messageTemplate, IReadOnlyDictionary<string, object?>? properties,
            IReadOnlyDictionary<string, object>? renderings)
            : this(StorageEvent.MakeKey(arrivalOrder, utcTimestamp), eventType, null, level, exception, message, messageTemplate, properties, renderings)
        {
        }

        public StructuredEvent(long arrivalOrder, DateTime utcTimestamp, uint hash, string? timestamp, string? level,
            string? exception, string? renderedMessage, string? messageTemplate,
            IReadOnlyDictionary<string, object>? properties, IReadOnlyDictionary<string, object>? renderings)
            : this(StorageEvent.MakeKey(arrivalOrder, utcTimestamp), hash, timestamp, level, exception, renderedMessage, messageTemplate,
                (IReadOnlyDictionary<string, object?>?)properties, renderings)
        {
        }

        StructuredEvent(Guid key, uint eventType, string? timestamp, string? level, string? exception, string? message,
            string? messageTemplate, IReadOnlyDictionary<string, object?>? properties, IReadOnlyDictionary<string, object>? renderings)
        {
            Key = key == Guid.Empty ? null : key;
            EventType = eventType;
            Level = level;
            Exception = exception;
            Message = message;
            MessageTemplate = messageTemplate;
            Properties = properties ?? SchematicProperties.Empty;
            Renderings = renderings;
            StorageEvent.UnpackKey(key, out var utcTimestamp, out var arrivalOrder);
            UtcTimestamp = utcTimestamp;
            ArrivalOrder = arrivalOrder;
            Timestamp = timestamp ?? utcTimestamp.ToString("o");
        }

        /// <summary>
        /// An event with no key or fields, carrying only the given properties; used to evaluate
        /// expressions over values that are not events.
        /// </summary>
        public static StructuredEvent WithProperties(SchematicProperties properties) =>
            new(Guid.Empty, 0, null, null, null, null, null, properties, null);

        /// <summary>
        /// A stand-in with the given key, equal under ordering to the stored event with that key.
        /// </summary>
        public static StructuredEvent EquivalentOf(Guid key) =>
            new(key, 0, null, null, null, null, null, null, null);

        /// <summary>
        /// Null for an event made only to carry properties.
        /// </summary>
        public Guid? Key { get; }
        public DateTime UtcTimestamp { get; }
        public long ArrivalOrder { get; }
        public uint EventType { get; }
        public uint Hash => EventType;
        public string Timestamp { get; }
        public string? Level { get; }
        public string? Exception { get; }
        public string? Message { get; }
        public string? RenderedMessage => Message;
        public string? MessageTemplate { get; }
        public IReadOnlyDictionary<string, object?> Properties { get; }
        public IReadOnlyDictionary<string, object>? Renderings { get; }

        /// <summary>
        /// The event as its stored CLEF-like document.
        /// </summary>
        public IReadOnlyDictionary<string, object?> Document =>
            _document ?? Serializer.Deserialize(DocumentFormat.EventToClefMinus(this));

        public int CompareTo(StructuredEvent? other)
        {
            if (other is null) return 1;
            var c = UtcTimestamp.CompareTo(other.UtcTimestamp);
            return c != 0 ? c : ArrivalOrder.CompareTo(other.ArrivalOrder);
        }

        public override string ToString() => $"{UtcTimestamp:o} {MessageTemplate ?? Message}";
    }
}
