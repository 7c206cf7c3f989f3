/*
 * Converts one CLEF line, a JSON object whose reserved fields start with @, into an encoded flat
 * event and a storage schema, or into an error that names the line. FromClefFormat reads the
 * timestamps and gathers user properties, then reads and normalises the reserved string fields and
 * fills in whichever of message and template is missing. After that it resolves the event type,
 * resource, scope and span links, and checks that the span fields agree. The helpers return false
 * with a message, so the main method stops at the first failure. Events carrying @d definitions go
 * to the series schema; all others go to the stream schema.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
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
    /// Media type string for the compact format read by FromClefFormat.
    /// </summary>
    public const string ClefMediaType = "application/vnd.serilog.clef";
    
    /// <summary>
    /// Unlike the raw reader, reserved string fields here reject non-string values instead of
    /// ignoring them. Applied properties are merged only after the message is rendered, so they
    /// never fill template holes.
    /// </summary>
    public static bool FromClefFormat(int lineNumber, JToken evt, IReadOnlyList<EventProperty> appliedProperties, ITimestampPolicy timestampPolicy, long safeExpansionLimit, [NotNullWhen(true)] out (FlatEvent, StorageSchema)? creationData, [NotNullWhen(false)] out string? error)
    {
        if (evt is null) throw new ArgumentNullException(nameof(evt));
        if (evt is not JObject item)
        {
            error = $"The event on line {lineNumber} is not a JSON object.";
            creationData = null;
            return false;
        }

        if (!ReadTimestamp("@t", lineNumber, out error, item, out var ts)) { creationData = null; return false;}
        var realTimestamp = ts.Value;

        DateTimeOffset? ep = default;
        // @st is optional, but when the key exists it must hold a parseable timestamp string; a
        // JSON null fails.
        if (item.ContainsKey("@st") && !ReadTimestamp("@st", lineNumber, out error, item, out ep)) { creationData = null; return false;} 
        var eventStart = ep;

        if (timestampPolicy.UseServerTimestamp(realTimestamp, out var serverTimestamp))
        {
            // Both timestamps shift by the same offset, so span duration is kept: @t 10:00:05 and
            // @st 10:00:00 with a server time of 10:00:08 give an offset of 3s and a start of
            // 10:00:03.
            var offset = serverTimestamp.Value - realTimestamp;
            realTimestamp += offset;
            if (eventStart.HasValue)
                eventStart = eventStart.Value + offset;
        }
        
        // First all the unrecognised properties...
        var props = new Dictionary<string, object?>();
        // A name starting with @@ loses one leading @, so "@@l" is stored as the user property
        // "@l". Other names listed in InputOutputSchema.All are reserved and skipped here.
        foreach (var it in item.Properties())
        {
            // Literal input properties are prefixed with `@@`.
            if (it.Name.StartsWith("@@", StringComparison.Ordinal))
            {
                props.Add(it.Name[1..], Serializer.TranscodeToken(it.Value));
            }
            else if (!InputOutputSchema.All.Contains(it.Name))
            {
                props.Add(it.Name, Serializer.TranscodeToken(it.Value));
            }
        }

        // The || chain stops at the first failing read and leaves its message in error; hex
        // normalisation runs only after every string field has been read.
        if (!ReadOptionalString(item, lineNumber, "@x", "exception", out var exception, out error) ||
            !ReadOptionalString(item, lineNumber, "@l", "level", out var level, out error) ||
            !ReadOptionalString(item, lineNumber, "@m", "message", out var messageText, out error) ||
            !ReadOptionalString(item, lineNumber, "@mt", "message template", out var messageTemplate, out error) ||
            !ReadOptionalString(item, lineNumber, "@tr", "trace id", out var traceId, out error) ||
            !ReadOptionalString(item, lineNumber, "@sp", "span id", out var spanId, out error) ||
            !ReadOptionalString(item, lineNumber, "@ps", "parent span id", out var parentSpanId, out error) ||
            !ReadOptionalString(item, lineNumber, "@sk", "span kind", out var spanKind, out error) ||
            !NormalizeHexStringIdentifier(ref traceId, 32, lineNumber, "@tr", "trace id", out error) ||
            !NormalizeHexStringIdentifier(ref spanId, 16, lineNumber, "@sp", "span id", out error) ||
            !NormalizeHexStringIdentifier(ref parentSpanId, 16, lineNumber, "@ps", "parent span id", out error))
        {
            creationData = null;
            return false;
        }

        IReadOnlyList<string>? renderings = null;
        // The template is rendered only when @m is absent. If both are given, they are kept as
        // supplied; if neither is, both stay null.
        if (messageText is null && messageTemplate is not null)
        {
            var template = MessageTemplateSyntax.Parse(messageTemplate);
            if (item["@r"] is JArray rs)
            {
                // @r must hold one rendering per formatted token, in token order. Null entries are
                // dropped, and any count mismatch discards the list, so rendering falls back to
                // the property values.
                renderings = rs.Select(j => j.Value<string>()).OfType<string>().ToArray();
                if (renderings.Count != template.Tokens.OfType<PropertyToken>().Count(pt => pt.Format != null))
                    renderings = null;
            }

            using var os = new LimitedStringWriter(safeExpansionLimit);
            MessageTemplateSyntax.Render(template, props, renderings, os);

            if (os.ExceededLimit)
            {
                error = $"The event on line {lineNumber} required more message template expansion space than allowed.";
                creationData = null;
                return false;
            }
            
            messageText = os.ToString();
        }
        else if (messageTemplate is null && messageText is not null)
        {
            // The text is escaped so that braces in it are not read as holes; the escaped template
            // then also feeds the hashed event type.
            messageTemplate = MessageTemplateSyntax.EscapeLiteralText(messageText);
        }

        var definitionsToken = item["@d"];
        if (definitionsToken is not null && definitionsToken.Type != JTokenType.Object)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a non-object `{"@d"}` definitions property.";
            return false;
        }

        // Keeps any `@d` definitions; their presence selects the series storage schema and allows an
        // event with no event type.
        var definitions = definitionsToken is not null ? Serializer.TranscodeObject((JObject)definitionsToken) : null;
        var hasDefinitions = definitions != null;
        
        // Event type precedence is @i when present, else a hash of the template, else null when
        // definitions exist, else 0.
        var eventType = item["@i"];
        uint? eventTypeCode;
        if (eventType is not null)
        {
            if (eventType.Type == JTokenType.Integer)
            {
                // An integer @i must fit in uint; -1 or 4294967296 are rejected.
                if (!uint.TryParse(eventType.Value<string>(), out var code))
                {
                    error = $"The `{"@i"}` event type value on line {lineNumber} is outside the supported numeric range.";
                    creationData = null;
                    return false;
                }
                eventTypeCode = code;
            }
            else if (eventType.Type == JTokenType.String)
            {
                // A string @i is read as hexadecimal first, so "123" becomes 0x123, which is 291.
                // Text that is not hex is hashed instead.
                if (uint.TryParse(eventType.Value<string>(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result))
                    eventTypeCode = result;
                else eventTypeCode = EventTypeHash.CalculateFrom(eventType.Value<string>()!);
            }
            else
            {
                error = $"The `{"@i"}` event type value on line {lineNumber} is not in a string or numeric format.";
                creationData = null;
                return false;
            }
        }
        else if (messageTemplate != null)
        {
            eventTypeCode = EventTypeHash.CalculateFrom(messageTemplate);
        }
        else if (hasDefinitions)
        {
            eventTypeCode = null;
        }
        else
        {
            eventTypeCode = 0;
        }

        // Applied values overwrite same-named event properties. Being added after rendering, they
        // appear on the event but not in the rendered message.
        foreach (var applied in appliedProperties)
        {
            props[applied.Name] = Serializer.TranscodeToken(new JValue(applied.Value));
        }

        // "@ra" for "resource attributes"
        var resourceProperties = item["@ra"];
        if (resourceProperties is not null && resourceProperties.Type != JTokenType.Object)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a non-object `{"@ra"}` resource property.";
            return false;
        }
        
        // An empty object counts as absent because Any() finds no children; the same holds for
        // scope and span links below.
        var resource = resourceProperties is not null && resourceProperties.Any() ? Serializer.TranscodeObject((JObject)resourceProperties) : null;
        
        // "@sa" for "scope attributes"
        var scopeProperties = item["@sa"];
        if (scopeProperties is not null && scopeProperties.Type != JTokenType.Object)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a non-object `{"@sa"}` scope property.";
            return false;
        }

        var scope = scopeProperties is not null && scopeProperties.Any() ? Serializer.TranscodeObject((JObject) scopeProperties) : null;
        
        // "@sl" for "span links"
        var spanLinks = item["@sl"];
        if (spanLinks is not null && spanLinks.Type != JTokenType.Array)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a non-array `{"@sl"}` span links property.";
            return false;
        }

        var links = spanLinks is not null && spanLinks.Any() ? (object?[]?) Serializer.TranscodeArray((JArray)spanLinks) : null;
         
        // A parent span id or a span kind needs @st, and @st needs both span and trace ids. Ids
        // that normalised to null, such as all-zero ones, count as missing here.
        if (!eventStart.HasValue && parentSpanId is not null)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a parent span id, but no span start timestamp.";
            return false;
        }

        if (!eventStart.HasValue && spanKind is not null)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a span kind, but no span start timestamp.";
            return false;
        }
        
        if (eventStart.HasValue && spanId is null)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a start timestamp `{"@st"}` but no span id.";
            return false;
        }

        if (eventStart.HasValue && traceId is null)
        {
            creationData = null;
            error = $"The event on line {lineNumber} has a start timestamp `{"@st"}` but no trace id.";
            return false;
        }

        // Timestamps are stored as UTC DateTime values, and the input's offset is not kept.
        var timestamp = realTimestamp.UtcDateTime;
        const int eventNumber = 0;
        
        var structuredEvent = new StructuredEvent(timestamp, eventNumber, eventTypeCode, level, exception, messageText, messageTemplate, props, renderings, traceId, spanId, resource, scope, eventStart != null ? eventStart.Value.UtcDateTime : default(DateTime?), parentSpanId, spanKind, links, definitions);
        var flatEvent = EventEncoder.Encode(structuredEvent);

        var storageSchema = (hasDefinitions ? StorageSchema.Series : StorageSchema.Stream);
        creationData = (flatEvent, storageSchema);
        error = null;
        return true;
    }


    /// <summary>
    /// Matches lowercase hex only; uppercase input is lowercased before a second match.
    /// </summary>
    private static readonly Regex HexChar = new Regex("^[a-f0-9]*$", RegexOptions.Compiled);
    private static readonly Regex AllZeroes = new Regex("^0*$", RegexOptions.Compiled);
    /// <summary>
    /// Turns blank ids into null, rejects ids longer than maxLength or with non-hex characters,
    /// lowercases mixed-case ids and nulls all-zero ones. There is no minimum length, so "00AB"
    /// becomes "00ab" while "0000" becomes null.
    /// </summary>
    private static bool NormalizeHexStringIdentifier(
        ref string? identifier,
        int maxLength,
        int lineNumber,
        string propertyName,
        string propertyDescriptiveName,
        [NotNullWhen(false)] out string? error)
    {
        identifier = string.IsNullOrWhiteSpace(identifier) ? null : identifier;
        if (identifier != null)
        {
            if (identifier.Length > maxLength)
            {
                error = $"The event on line {lineNumber} has a `{propertyName}` {propertyDescriptiveName} property with more than {maxLength} characters.";
                return false;
            }
            
            if (!HexChar.IsMatch(identifier))
            {
                // Lowercasing happens only when the first match fails, so already-lowercase ids
                // keep the same string instance.
                identifier = identifier.ToLowerInvariant();
                if (!HexChar.IsMatch(identifier))
                {
                    error = $"The event on line {lineNumber} has a `{propertyName}` {propertyDescriptiveName} property with non-hexadecimal characters.";
                    return false;
                }
            }
            
            if (AllZeroes.IsMatch(identifier)) // OpenTelemetry nominates these as invalid values
                identifier = null;
        }
        
        error = null;
        return true;
    }

    /// <summary>
    /// Requires the property, a JSON string value and text that DateTimeOffset.TryParse accepts;
    /// the parsed offset is kept in the result.
    /// </summary>
    private static bool ReadTimestamp(string propertyName, int lineNumber, 
        [NotNullWhen(returnValue: false)] out string? error, JObject item, 
        [NotNullWhen(returnValue: true)] out DateTimeOffset? ts)
    {
        var token = item[propertyName];
        if (token is null)
        {
            error = $"The event on line {lineNumber} does not carry an `{propertyName}` timestamp property.";
            ts = null;
            return false;
        }
        
        if (token.Type != JTokenType.String)
        {
            error = $"The event on line {lineNumber} has an invalid `{propertyName}` timestamp property; the value must be a JSON string.";
            ts = null;
            return false;
        }

        if (!DateTimeOffset.TryParse(token.Value<string>(), out var d))
        {
            error = $"The timestamp value `{token}` on line {lineNumber} could not be parsed.";
            ts = null;
            return false;
        }

        error = null;
        ts = d;
        return true;
    }

    /// <summary>
    /// An absent property gives null and success. Any present non-string token fails, including a
    /// JSON null, whose type is Null rather than String.
    /// </summary>
    internal static bool ReadOptionalString(JObject item, int lineNumber, string propertyName, string propertyDescriptiveName, out string? itemValue, [NotNullWhen(false)] out string? error)
    {
        var token = item[propertyName];
        if (token is not null && token.Type != JTokenType.String)
        {
            itemValue = null;
            error = $"The event on line {lineNumber} has a non-string `{propertyName}` {propertyDescriptiveName} property.";
            return false;
        }

        itemValue = token is not null ? token.Value<string>() : null;
        error = null;
        return true;
    }

    /// <summary>
    /// Lenient counterpart of ReadOptionalString, used by the raw reader: a missing or non-string
    /// value yields null rather than an error.
    /// </summary>
    internal static string? GetStringProperty(JObject jo, string name)
    {
        if (!jo.TryGetValue(name, out var token) || token is null || token.Type != JTokenType.String)
            return null;

        return token.Value<string>();
    }
}
