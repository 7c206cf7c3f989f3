/*
 * Converts one event in the older raw JSON layout into an encoded flat event paired with the
 * stream storage schema, or into an error message. FromRawFormat checks the shape of the input and
 * merges the applied properties over the event's own. It then renders the message text from the
 * template through a size-limited writer and resolves the timestamp and event type before
 * encoding. CreateRenderingsList turns the optional Renderings object into the ordered list the
 * renderer expects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Flat;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Util.IO;
using Seq.Util.Collections;

namespace Seq.InputOutput.Ingestion;

partial class IngestEncoder
{
    /// <summary>
    /// Reads the older raw layout, with PascalCase names and a `Properties` object. Unlike the
    /// compact form, the message is always re-rendered from the template, and the result is always
    /// stored in the stream with no span or definitions data.
    /// </summary>
    public static bool FromRawFormat(JToken evt, IReadOnlyList<EventProperty> appliedProperties, ITimestampPolicy timestampPolicy, long safeExpansionLimit, [NotNullWhen(true)] out (FlatEvent, StorageSchema)? creationData, [NotNullWhen(false)] out string? error)
    {
        if (evt is null) throw new ArgumentNullException(nameof(evt));
        
        // We need a JSON object to do any reasonable parsing...
        if (evt is not JObject jObject)
        {
            error = "Events must be (JSON) objects.";
            creationData = null;
            return false;
        }

        // The dynamic access yields null only when the property is absent, so a present value of
        // any non-object kind is rejected here.
        object? rawProperties = ((dynamic)evt).Properties;
        if (rawProperties != null && rawProperties is not JObject)
        {
            error = "The `Properties` property must be a (JSON) object.";
            creationData = null;
            return false;
        }
        
        // Start by extracting any arbitrary user-supplied properties
        var props = ((dynamic)evt).Properties == null
            ? new Dictionary<string, object?>()
            : Serializer.TranscodeObject((JObject)((dynamic)evt).Properties).ToDictionary();
        // Applied properties are written after the event's own, so on a name clash the applied
        // value wins. Because this happens before rendering, they can also fill template holes.
        foreach (var applied in appliedProperties)
        {
            props[applied.Name] = Serializer.TranscodeToken(new JValue(applied.Value));
        }

        var renderingsObject = ((dynamic)evt).Renderings as JObject;
        if (renderingsObject is null && ((dynamic)evt).Renderings != null)
        {
            error = "The `Renderings` property must be a (JSON) object.";
            creationData = null;
            return false;
        }

        if (((dynamic)evt).MessageTemplate is not JToken msgTemplateTok || msgTemplateTok.Type != JTokenType.String)
        {
            error = "Events must contain a `MessageTemplate` property.";
            creationData = null;
            return false;
        }
        
        var msgTemplate = msgTemplateTok.Value<string>()!;

        var template = MessageTemplateSyntax.Parse(msgTemplate);
        // A null list means every token is formatted from its property value; otherwise
        // preformatted text replaces formatting for the formatted tokens.
        var renderingsList = CreateRenderingsList(template, renderingsObject);

        // The capped writer bounds how far a short template with large property values can expand;
        // overflow is detected by the check below.
        using var os = new LimitedStringWriter(safeExpansionLimit);
        MessageTemplateSyntax.Render(template, props, renderingsList, os);

        if (os.ExceededLimit)
        {
            error = "An event required more than the available message template expansion space.";
            creationData = null;
            return false;
        }
        
        string message = os.ToString();

        string? ts = (string?)((dynamic)evt).Timestamp;
        if (ts == null)
        {
            error = "Events must carry a `Timestamp` property.";
            creationData = null;
            return false;
        }

        // Parsing uses DateTimeOffset.TryParse with the current culture.
        if (!DateTimeOffset.TryParse(ts, out var writeTimestamp))
        {
            error = "The provided timestamp value `" + ts + "` could not be parsed.";
            creationData = null;
            return false;
        }

        // The stored value is the UTC instant with DateTimeKind.Utc, so 10:00 at +02:00 becomes
        // 08:00 UTC.
        var realTimestamp = System.DateTime.SpecifyKind(writeTimestamp.ToUniversalTime().DateTime, DateTimeKind.Utc);

        // A server timestamp from the policy replaces both values, so the client time is
        // discarded.
        if (timestampPolicy.UseServerTimestamp(writeTimestamp, out var serverTimestamp))
        {
            writeTimestamp = serverTimestamp.Value;
            realTimestamp = writeTimestamp.UtcDateTime;
        }

        // An integer EventType must fit in uint, so -1 or 4294967296 fail the parse of its decimal
        // text and reject the event.
        var rawEventType = ((dynamic)evt).EventType as JValue;
        if (rawEventType != null && rawEventType.Type == JTokenType.Integer && !uint.TryParse(rawEventType.Value<string>(), out _))
        {
            error = "The `EventType` value is outside the supported numeric range.";
            creationData = null;
            return false;
        }
        // A non-integer EventType, such as a string, is ignored, and the type is hashed from the
        // raw template text.
        var eventType = rawEventType != null && rawEventType.Type == JTokenType.Integer ? rawEventType.Value<uint>() : EventTypeHash.CalculateFrom(msgTemplate);

        const int eventNumber = 0;
        // These fields are optional here: a missing or non-string value becomes null instead of
        // causing an error.
        var level = GetStringProperty(jObject, "Level");
        var exception = GetStringProperty(jObject, "Exception");
        var traceId = GetStringProperty(jObject, "TraceId");
        var spanId = GetStringProperty(jObject, "SpanId");
        
        // Resource and Scope are kept only when they are JSON objects; any other value is dropped
        // without an error.
        var resourceProperties = ((dynamic)evt).Resource is JObject r ? Serializer.TranscodeObject(r) : null;
        var scopeProperties = ((dynamic)evt).Scope is JObject s ? Serializer.TranscodeObject(s) : null;
        
        // The Log Event object, to be passed to the Seq Event Store:
        var structuredEvent = new StructuredEvent(realTimestamp, eventNumber, eventType, level, exception, message, msgTemplate, props, renderingsList, traceId, spanId, resourceProperties, scopeProperties, null, null, null, null, null);
        var flatEvent = EventEncoder.Encode(structuredEvent);

        creationData = (flatEvent, StorageSchema.Stream);
        error = null;
        return true;
    }

    /// <summary>
    /// Returns null when there is no Renderings object or when it cannot cover every formatted
    /// token. For "{A:000} {B} {C:x}", both A with format 000 and C with format x must be found,
    /// giving a two-item list; B has no format and never takes a slot.
    /// </summary>
    private static IReadOnlyList<string>? CreateRenderingsList(MessageTemplate template, JObject? renderingsObject)
    {
        if (renderingsObject is null)
            return null;

        // Each property's value is iterated as a sequence of items with Format and Rendering
        // members, indexed first by property name and then by format string.
        var renderingsByProperty = renderingsObject
            .Properties()
            .ToDictionary(
                rp => rp.Name,
                rp => rp.Value.Cast<object>().ToDictionaryDistinct(r => (string) ((dynamic)r).Format, r => (string) ((dynamic)r).Rendering));

        // Produces renderings in token order for formatted tokens only. As with `@r`, a token
        // without a match drops the whole list, because a partial list would pair renderings with
        // the wrong tokens.
        var renderings = template.Tokens.OfType<PropertyToken>()
            .Select(pt => (pt.Format != null && renderingsByProperty.TryGetValue(pt.PropertyName, out var byFormat) && byFormat.TryGetValue(pt.Format, out var rendering)) ? rendering : null)
            .OfType<string>()
            .ToArray();

        // An empty or partial list becomes null so rendering falls back to formatting the property
        // values directly.
        return renderings.Length == 0 || renderings.Length != template.Tokens.OfType<PropertyToken>().Count(pt => pt.Format != null) ? null : renderings;
    }
}
