using System;
using System.Collections.Generic;
using Seq.MemoryEncoding;
using Seq.Storage.Events;
using Serilog.Events;

namespace Seq.Storage.Structured
{
    /// <summary>
    /// A stored event: its key (timestamp and arrival order), event type and document. The
    /// document holds Timestamp, Level, MessageTemplate, RenderedMessage, Exception, Properties
    /// and Renderings. Events sort by key, oldest first.
    /// </summary>
    public class StructuredEvent : IComparable<StructuredEvent>
    {
        public static StructuredEvent Empty { get; } = new StructuredEvent(Guid.Empty, 0, SchematicProperties.Empty);

        readonly Guid _key;
        readonly uint _hash;
        readonly IReadOnlyDictionary<string, object> _document;

        public StructuredEvent(Guid key, uint hash, IReadOnlyDictionary<string, object> document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            _key = key;
            _hash = hash;
            _document = document;
        }

        public StructuredEvent(StorageEvent storageEvent, StorageEventSharedAssets shared)
            : this(storageEvent.MakeKey(), storageEvent.Hash, Serializer.Deserialize(storageEvent.Document, shared))
        {
        }

        /// <summary>
        /// An event with only a key, for looking up the stored event with that key.
        /// </summary>
        public static StructuredEvent EquivalentOf(Guid key)
        {
            return new StructuredEvent(key, 0, SchematicProperties.Empty);
        }

        /// <summary>
        /// An event with one property, for evaluating expressions over a value.
        /// </summary>
        public static StructuredEvent WithProperty(string name, object value)
        {
            return new StructuredEvent(Guid.Empty, 0, new Dictionary<string, object>
            {
                ["Properties"] = new Dictionary<string, object> { [name] = value }
            });
        }

        public Guid Key => _key;
        public uint Hash => _hash;
        public IReadOnlyDictionary<string, object> Document => _document;

        public DateTime UtcTimestamp => StorageEvent.UnpackUtcTimestamp(_key);

        public long ArrivalOrder
        {
            get
            {
                StorageEvent.UnpackKey(_key, out _, out var arrivalOrder);
                return arrivalOrder;
            }
        }

        public string Timestamp => Get("Timestamp") as string;
        public string MessageTemplate => Get("MessageTemplate") as string;
        public string RenderedMessage => Get("RenderedMessage") as string;
        public string Exception => Get("Exception") as string;
        public IReadOnlyDictionary<string, object> Properties => Get("Properties") as IReadOnlyDictionary<string, object>;
        public IReadOnlyDictionary<string, object> Renderings => Get("Renderings") as IReadOnlyDictionary<string, object>;

        /// <summary>
        /// Information when the document names no level, or one Serilog doesn't know.
        /// </summary>
        public LogEventLevel Level => Enum.TryParse(Get("Level") as string, true, out LogEventLevel level) ? level : LogEventLevel.Information;

        object Get(string name)
        {
            return _document.TryGetValue(name, out var value) ? value : null;
        }

        public int CompareTo(StructuredEvent other)
        {
            if (other == null) return 1;
            StorageEvent.UnpackKey(_key, out var timestamp, out var arrivalOrder);
            StorageEvent.UnpackKey(other._key, out var otherTimestamp, out var otherArrivalOrder);
            var byTime = timestamp.CompareTo(otherTimestamp);
            return byTime != 0 ? byTime : arrivalOrder.CompareTo(otherArrivalOrder);
        }
    }
}
