/*
 * Holds one event as an immutable object. Its timestamp and arrival order are packed into a single
 * Flare key at construction, and the other values are stored as given. Timestamp and ArrivalOrder
 * are decoded back from that key on each access. The storage schema comes from whether definitions
 * are present, and both the Schema property and Deconstruct report it.
 */
using System;
using System.Buffers;
using System.Security.Cryptography;
using System.Collections.Generic;
using Flare;
using Seq.Engine.Storage;

namespace Seq.Engine.Structured;

public class StructuredEvent {

    /// <summary>
    /// The only copy of the timestamp and arrival order: the timestamp's ticks go into the key's
    /// Big part and the arrival order into its Little part, with no separate fields for either.
    /// </summary>
    readonly Key _key;

    readonly IReadOnlyDictionary<string, object?> _properties;
    readonly IReadOnlyList<string> _renderings;
    readonly IReadOnlyDictionary<string, object?>? _resource;
    readonly IReadOnlyDictionary<string, object?>? _scope;
    readonly IReadOnlyDictionary<string, object?>? _definitions;
    readonly IReadOnlyList<object?>? _spanLinks;

    readonly DateTime? _spanStart;
    readonly string? _parentSpanId;
    readonly uint? _eventType;
    readonly string? _exception;
    readonly string? _message;
    readonly string? _messageTemplate;
    readonly string? _level;
    readonly string? _traceId;
    readonly string? _spanId;
    readonly string? _spanKind;

    /// <summary>
    /// An event holding only its key, as a progress marker for a position reached in a scan.
    /// </summary>
    public StructuredEvent(DateTime utcTimestamp, ulong arrivalOrder)
        : this(utcTimestamp, arrivalOrder, null, null, null, null, null, SchematicProperties.Empty, [], null, null, null, null, null, null, null, null, null) {
    }

    /// <summary>
    /// Every value is stored as passed except properties, where null falls back to the shared empty
    /// property set; renderings get no such fallback.
    /// </summary>
    public StructuredEvent(
        DateTime utcTimestamp, ulong arrivalOrder,
        uint? eventType, string? level, string? exception, string? message,
        string? messageTemplate, IReadOnlyDictionary<string, object?> properties,
        IReadOnlyList<string> renderings, string? traceId, string? spanId, IReadOnlyDictionary<string, object?>? resource,
        IReadOnlyDictionary<string, object?>? scope, DateTime? spanStart, string? parentSpanId, string? spanKind,
        IReadOnlyList<object?>? spanLinks, IReadOnlyDictionary<string, object?>? definitions
    ) {
        // Only the timestamp's ticks are kept, so its Kind is dropped and Timestamp later labels
        // the same ticks as UTC. For example, a Local value with ticks T comes back with ticks T
        // and Kind Utc, with no time zone shift.
        _key = FlareConvert.ToKey(utcTimestamp, arrivalOrder);

        _eventType = eventType;
        _level = level;
        _exception = exception;
        _message = message;
        _messageTemplate = messageTemplate;
        _properties = properties ?? SchematicProperties.Empty;
        _renderings = renderings;
        _traceId = traceId;
        _spanId = spanId;

        _resource = resource;
        _scope = scope;
        _spanStart = spanStart;
        _parentSpanId = parentSpanId;
        _spanKind = spanKind;
        _spanLinks = spanLinks;
        _definitions = definitions;
    }

    /// <summary>
    /// Hands out the key in place of a separate timestamp and arrival order, and adds the schema
    /// from the Schema property, so callers get the same series or stream choice as the getter.
    /// </summary>
    public void Deconstruct(
        out Key key, out uint? eventType, out string? level, out string? exception, out string? message,
        out string? messageTemplate, out IReadOnlyDictionary<string, object?> properties,
        out IReadOnlyList<string> renderings, out string? traceId, out string? spanId, out IReadOnlyDictionary<string, object?>? resource,
        out IReadOnlyDictionary<string, object?>? scope, out DateTime? spanStart, out string? parentSpanId, out string? spanKind,
        out IReadOnlyList<object?>? spanLinks, out IReadOnlyDictionary<string, object?>? definitions, out StorageSchema schema
    ) {
        key = _key;
        eventType = _eventType;
        level = _level;
        exception = _exception;
        message = _message;
        messageTemplate = _messageTemplate;
        properties = _properties;
        renderings = _renderings;
        traceId = _traceId;
        spanId = _spanId;
        resource = _resource;
        scope = _scope;
        spanStart = _spanStart;
        parentSpanId = _parentSpanId;
        spanKind = _spanKind;
        spanLinks = _spanLinks;
        definitions = _definitions;
        schema = Schema;
    }

    public Key Key => _key;

    public IReadOnlyDictionary<string, object?> Properties => _properties;
    public IReadOnlyList<string> Renderings => _renderings;

    public string? Level => _level;
    public string? TraceId => _traceId;
    public string? SpanId => _spanId;
    public IReadOnlyList<object?>? SpanLinks => _spanLinks;

    public string? Exception => _exception;
    public string? Message => _message;
    public string? MessageTemplate => _messageTemplate;

    public IReadOnlyDictionary<string, object?>? Resource => _resource;
    public IReadOnlyDictionary<string, object?>? Scope => _scope;
    public IReadOnlyDictionary<string, object?>? Definitions => _definitions;


    /// <summary>
    /// Decoded from the key on every read rather than cached; it equals the arrivalOrder given to
    /// the constructor.
    /// </summary>
    public ulong ArrivalOrder {
        get {
            FlareConvert.FromKey(_key, out _, out var arrivalOrder);
            return arrivalOrder;
        }
    }
    public System.DateTime Timestamp {
        get {
            FlareConvert.FromKey(_key, out var ts, out _);
            return ts;
        }
    }
    /// <summary>
    /// Any non-null definitions, even an empty dictionary, make the event a series; null makes it a
    /// stream. The progress-marker constructor passes null, so markers are always Stream.
    /// </summary>
    public StorageSchema Schema => _definitions is not null
        ? StorageSchema.Series
        : StorageSchema.Stream;

    public uint? EventType => _eventType;
    public DateTime? SpanStart => _spanStart;
    public string? ParentSpanId => _parentSpanId;
    public string? SpanKind => _spanKind;
}
