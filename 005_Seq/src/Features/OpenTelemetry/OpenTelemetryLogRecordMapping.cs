/*
 * Turns an OTLP logs export request into encoded Seq events by walking resources, then scopes,
 * then log records. Resource and scope attributes are collected once per level and attached to
 * every record beneath them. For each record, attributes are unpacked into properties, template,
 * renderings and exception text, and then a timestamp, level and message are chosen before the
 * event is encoded and size-checked. A record that overflows template expansion or the size limit
 * fails the whole request and discards events already built. The injected clock is read only when
 * both of a record's timestamps are zero.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Trace.V1;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Flat;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.InputOutput.Ingestion;
using Seq.Util.IO;
using Serilog.Events;

namespace Seq.Features.OpenTelemetry;

class OpenTelemetryLogRecordMapping(IClock clock) : IOpenTelemetryServiceRequestMapping<ExportLogsServiceRequest>
{
    readonly IClock _clock = clock;

    /// <summary>
    /// Every event in the result is tagged with this stream schema.
    /// </summary>
    public StorageSchema Schema => StorageSchema.Stream;

    public bool ReadFromServiceRequest(
        ExportLogsServiceRequest request,
        ulong rawEventMaximumContentLength,
        ITimestampPolicy timestampPolicy,
        IReadOnlyList<EventProperty> appliedProperties,
        [NotNullWhen(true)] out (FlatEvent, StorageSchema)[]? events,
        [NotNullWhen(false)] out string? errorMessage)
    {
        // Set before any return so that every failure path leaves events null, as the NotNullWhen
        // contract promises.
        events = null;
        
        if (request.ResourceLogs == null)
        {
            errorMessage = "Protobuf payload was malformed, no resource spans.";
            return false;
        }
        
        // Events collect here and become the output only if every record succeeds; an early return
        // drops them.
        var resultEvents = new List<(FlatEvent, StorageSchema)>();

        foreach (var resourceLog in request.ResourceLogs)
        {
            // A resource or scope without log records is skipped rather than rejected.
            if (resourceLog.ScopeLogs == null)
                continue;

            // This is null when the resource has no attributes, and the same dictionary is shared
            // by every record under this resource.
            var resourceAttributes = OpenTelemetryMappingHelpers.CollectAttributes(resourceLog.Resource?.Attributes);
            
            foreach (var scopedLog in resourceLog.ScopeLogs)
            {
                if (scopedLog.LogRecords == null)
                    continue;
                
                var scopeAttributes = OpenTelemetryMappingHelpers.CollectScopeAttributes(scopedLog.Scope);
                
                foreach (var log in scopedLog.LogRecords)
                {
                    // Trace IDs must be exactly 16 bytes and span IDs exactly 8; a wrong length or
                    // all-zero bytes yields null, so 16 zero bytes means no trace ID.
                    var traceId = OpenTelemetryConvert.NonZeroBytesToHexString(log.TraceId, requiredByteLength: 16);
                    var spanId = OpenTelemetryConvert.NonZeroBytesToHexString(log.SpanId, requiredByteLength: 8);

                    var (properties, template, renderings, exceptionString) =
                        OpenTelemetryMappingHelpers.UnpackAttributes(log.Attributes);

                    // Unflattening runs after unpacking, so reserved keys such as exception.type
                    // were matched by their flat dotted names first.
                    properties = UnflattenDottedPropertyNames.ProcessDottedPropertyNames(properties);

                    // Example: a TimeUnixNano of 0 and an ObservedTimeUnixNano of 1,000,000,000
                    // give 1970-01-01 00:00:01 UTC; if both are zero, the clock's current time is
                    // used.
                    var timestamp = OpenTelemetryConvert.TimestampPairToDateTime(
                        log.TimeUnixNano,
                        log.ObservedTimeUnixNano,
                        _clock);
                    
                    if (timestampPolicy.UseServerTimestamp(timestamp, out var serverTimestamp))
                        timestamp = serverTimestamp.Value.UtcDateTime;

                    // A defined severity number wins; an unspecified or unknown one falls back to
                    // the record's free-text severity.
                    var level =
                        OpenTelemetryConvert.SeverityNumberToLevelName(log.SeverityNumber) ?? log.SeverityText;

                    // A blank or whitespace-only body string counts as no message.
                    var logRecordMessage = string.IsNullOrWhiteSpace(log.Body?.StringValue)
                        ? null // treat empty strings as "not a message template"
                        : log.Body?.StringValue;

                    string message;
                    // There are four cases: neither present uses a placeholder for both; both
                    // present keep the body as the message and the template unrendered; a template
                    // alone is rendered; a body alone goes through the heuristic.
                    if (logRecordMessage == null && template == null)
                    {
                        // No overall message or template or template string was present, so
                        // type this as an empty message...
                        template = message = "(No message)";
                    }
                    else if (template != null && logRecordMessage != null)
                    {
                        // The body is taken as already-rendered text, so the template is not
                        // rendered here.
                        message = logRecordMessage;
                    }
                    else if (template != null)
                    {
                        // Render structured message template with inserted rendering values to limited writer;
                        // limited writer prevents against many rendering values that expand the output substantially.
                        using var limitedStringWriter = new LimitedStringWriter((long)rawEventMaximumContentLength);

                        OpenTelemetryMappingHelpers.RenderTemplate(
                            template,
                            properties,
                            renderings,
                            limitedStringWriter);

                        // Overflowing expansion rejects the entire request, not only this record.
                        if (limitedStringWriter.ExceededLimit)
                        {
                            errorMessage = $"A `LogRecord` required excessive message template expansion space (limit: {rawEventMaximumContentLength} bytes).";
                            return false;
                        }
                        
                        message = limitedStringWriter.ToString();
                    }
                    else if (template == null)
                    {
                        (message, template) =
                            OpenTelemetryMappingHelpers.HeuristicGetMessage(
                                logRecordMessage!,
                                properties,
                                renderings,
                                rawEventMaximumContentLength);
                    }
                    else
                    {
                        // The earlier branches cover every combination of template and body, so
                        // this line is not reached.
                        throw new UnreachableException();
                    }

                    // The type is computed from the template, so records sharing a template share
                    // a type whatever their values.
                    var eventType = EventTypeHash.CalculateFrom(template);

                    // Last applied properties should override any properties passed in
                    foreach (var property in appliedProperties)
                        properties[property.Name] = property.Value;

                    // Log records carry no span timing, parent, kind or links, so those fields
                    // stay null.
                    var structuredEvent = new StructuredEvent(
                        utcTimestamp: timestamp,
                        arrivalOrder: 0,
                        eventType: eventType,
                        level: level,
                        exception: exceptionString, 
                        message: message,
                        messageTemplate: template,
                        properties: properties,
                        renderings: renderings,
                        traceId: traceId,
                        spanId: spanId,
                        resource: resourceAttributes,
                        scope: scopeAttributes,
                        spanStart: null, parentSpanId: null, spanKind: null, spanLinks: null, definitions: null);
                    
                    var encoded = EventEncoder.Encode(structuredEvent);

                    // The limit is checked on the encoded bytes, after applied properties and
                    // resource and scope attributes have been added.
                    if ((ulong)encoded.Value.Length > rawEventMaximumContentLength)
                    {
                        errorMessage = $"A `LogRecord` exceeded the maximum event body size (measured: {encoded.Value.Length}, limit: {rawEventMaximumContentLength} bytes).";
                        return false;
                    }

                    resultEvents.Add((encoded, Schema));
                }
            }
        }
        
        // This is reached only when every record passed both limits.
        events = resultEvents.ToArray();
        errorMessage = null;
        
        return true;
    }
}
