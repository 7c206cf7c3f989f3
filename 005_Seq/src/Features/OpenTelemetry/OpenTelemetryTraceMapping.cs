/*
 * Converts an OTLP trace export request into flat Seq events: one for each span, plus one for each
 * span event that is not taken as the span's exception. ReadFromServiceRequest walks resource
 * spans, then scope spans, then spans, and passes resource and scope attributes down to every
 * event built beneath them. MapSpanEvents splits a span's events into an exception string and a
 * list of embedded events. TryEncode encodes each StructuredEvent and enforces the size limit. The
 * first span that lacks an id, overflows template rendering or encodes too large fails the whole
 * request with an error message.
 */
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf.Collections;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Trace.V1;
using Seq.Engine.Flat;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.Features.OpenTelemetry;
using Seq.Data.Shared;
using Seq.InputOutput.Ingestion;
using Seq.Util.IO;
using Span = OpenTelemetry.Proto.Trace.V1.Span;
using Status = OpenTelemetry.Proto.Trace.V1.Status;

namespace Seq.Features.OpenTelemetry;

class OpenTelemetryTraceMapping : IOpenTelemetryServiceRequestMapping<ExportTraceServiceRequest>
{
    /// <summary>
    /// Passed to every timestamp conversion of span end times and embedded event times.
    /// </summary>
    readonly IClock _clock;

    public OpenTelemetryTraceMapping(IClock clock)
    {
        _clock = clock;
    }

    /// <summary>
    /// Every event this mapping emits is paired with this stream schema.
    /// </summary>
    public Engine.StorageSchema Schema => Engine.StorageSchema.Stream;

    /// <summary>
    /// On success, events holds each span's embedded events followed by the span itself, in request
    /// order. On any failure, events built for earlier spans are discarded. appliedProperties
    /// overwrite any same-named properties on both spans and embedded events.
    /// </summary>
    public bool ReadFromServiceRequest(ExportTraceServiceRequest request, ulong rawEventMaximumContentLength, ITimestampPolicy timestampPolicy, IReadOnlyList<EventProperty> appliedProperties, [NotNullWhen(true)] out (FlatEvent, Engine.StorageSchema)[]? events, [NotNullWhen(false)] out string? errorMessage)
    {
        events = null;
        
        // A missing ResourceSpans collection rejects the request, while a null ScopeSpans or Spans
        // below is only skipped.
        if (request.ResourceSpans == null)
        {
            errorMessage = "Protobuf payload was malformed, no resource spans.";
            return false;
        }

        var output = new List<(FlatEvent, Engine.StorageSchema)>();

        foreach (var resourceSpans in request.ResourceSpans)
        {
            if (resourceSpans.ScopeSpans == null)
            {
                continue;
            }

            // Computed once per resource and shared by every span and embedded event under it.
            var resourceAttributes = OpenTelemetryMappingHelpers.CollectAttributes(resourceSpans.Resource?.Attributes);
            
            foreach (var scopeSpan in resourceSpans.ScopeSpans)
            {
                if (scopeSpan.Spans == null)
                {
                    continue;
                }

                var scopeAttributes = OpenTelemetryMappingHelpers.CollectScopeAttributes(scopeSpan.Scope);
                
                foreach (var span in scopeSpan.Spans)
                {
                    // Trace ids are read as 16 bytes and span ids as 8. A null trace or span id
                    // rejects the request below, but a null parent id is passed through unchanged.
                    var traceId = OpenTelemetryConvert.NonZeroBytesToHexString(span.TraceId, 16);
                    var spanId = OpenTelemetryConvert.NonZeroBytesToHexString(span.SpanId, 8);
                    var parentSpanId = OpenTelemetryConvert.NonZeroBytesToHexString(span.ParentSpanId, 8);
                    var kind = OpenTelemetryConvert.SpanKindToString(span.Kind);
                    
                    if (traceId == null)
                    {
                        events = Array.Empty<(FlatEvent, Engine.StorageSchema)>();
                        errorMessage = "Spans must carry a trace id.";
                        return false;
                    }
                    
                    if (spanId == null)
                    {
                        events = Array.Empty<(FlatEvent, Engine.StorageSchema)>();
                        errorMessage = "Spans must carry a span id.";
                        return false;
                    }

                    // Attributes may already supply the exception. MapSpanEvents only fills it
                    // from a span event while it is still null.
                    var (properties, messageTemplate, messageTemplateTokens, exception) = OpenTelemetryMappingHelpers.UnpackAttributes(span.Attributes);
                    MapSpanEvents(span.Events, ref exception, out var embeddedEvents);

                    // This runs before rendering, so the template and heuristic message see the
                    // unflattened properties.
                    properties = UnflattenDottedPropertyNames.ProcessDottedPropertyNames(properties);
                    
                    // Optionally, use the server timestamp (which will be now), but back-off start time such that the
                    // span retains its original duration.
                    var timestamp = OpenTelemetryConvert.TimestampPairToDateTime(span.EndTimeUnixNano, 0, _clock);
                    DateTime startTime = OpenTelemetryConvert.UnixNanoToDateTime(span.StartTimeUnixNano);
                    // Stays zero unless the policy shifts to server time, and is reused to shift
                    // embedded event timestamps. For example, with start 10:00:00, end 10:00:02
                    // and server time 10:05:00, the delta is 4:58, so start becomes 10:04:58 and
                    // the 2s duration is kept.
                    var deltaFromLogToIngestion = TimeSpan.Zero;
                    if (timestampPolicy.UseServerTimestamp(timestamp, out var serverTimestamp))
                    {
                        if (serverTimestamp.Value.UtcDateTime != timestamp)
                        {
                            deltaFromLogToIngestion = serverTimestamp.Value.UtcDateTime - timestamp;
                            
                            // Get us into 'ingestion time'
                            timestamp += deltaFromLogToIngestion;
                            startTime += deltaFromLogToIngestion;
                        }
                    }

                    // Only an Error status yields ERROR; every other status code, or no status at
                    // all, yields OK.
                    var level = span.Status?.Code == Status.Types.StatusCode.Error
                        ? "ERROR"
                        : "OK";

                    // The status description is a last resort, used only when neither attributes
                    // nor span events supplied an exception.
                    if (span.Status?.Code == Status.Types.StatusCode.Error && string.IsNullOrWhiteSpace(exception))
                    {
                        // `Message` here is the failure description. An empty value is taken by Seq to mean no description.
                        exception = span.Status.Message;
                    }

                    // The message comes from rendering the template attribute when there is one.
                    // Otherwise HeuristicGetMessage derives both message and template from the
                    // span name and properties.
                    string message;
                    if (messageTemplate != null)
                    {
                        // The writer is capped at the maximum raw event length. ExceededLimit is
                        // checked before ToString, so an overflowing render fails the request
                        // instead of truncating.
                        using var renderedTemplate = new LimitedStringWriter((long)rawEventMaximumContentLength);
                        OpenTelemetryMappingHelpers.RenderTemplate(messageTemplate, properties, messageTemplateTokens, renderedTemplate);
                        if (renderedTemplate.ExceededLimit)
                        {
                            errorMessage = "A `Span` with message templating required more than the allowed expansion space.";
                            return false;
                        }

                        message = renderedTemplate.ToString();
                    }
                    else
                    {
                        (message, messageTemplate) = OpenTelemetryMappingHelpers.HeuristicGetMessage(span.Name, properties, messageTemplateTokens, rawEventMaximumContentLength);
                    }

                    // Stays null when the span has no links, so no empty list is stored. A link id
                    // can be null.
                    List<object?>? links = null;
                    foreach (var link in span.Links)
                    {
                        links ??= new();
                        
                        links.Add(new Dictionary<string, object?>()
                        {
                            {"traceid", OpenTelemetryConvert.NonZeroBytesToHexString(link.TraceId, 16)},
                            {"spanid", OpenTelemetryConvert.NonZeroBytesToHexString(link.SpanId, 8)}
                            // Link attributes are dropped: link attribute mapping onto event properties
                            // would violate the well-known-property name reservations (`links.0.traceid`
                            // for instance would overwrite the timeranditem- index property). We keep
                            // the primary fields and trace correlation IDs; attributes are unlikely to be
                            // important.
                        });
                    }

                    // The type hash comes from the final template, whether it was given or
                    // heuristic.
                    var eventTypeTag = EventTypeHash.CalculateFrom(messageTemplate);
                    // This runs after rendering, so applied properties never appear in the
                    // rendered message but do win over span properties with the same name.
                    foreach (var a in appliedProperties)
                    {
                        properties[a.Name] = a.Value;
                    }
                    
                    // Only the span event carries span start, parent id, kind and links; embedded
                    // events pass null for these.
                    var structuredEvent = new StructuredEvent(
                        timestamp,
                        0UL,
                        eventTypeTag,
                        level,
                        exception,
                        message,
                        messageTemplate,
                        properties,
                        messageTemplateTokens,
                        traceId: traceId,
                        spanId: spanId,
                        resource: resourceAttributes,
                        scope: scopeAttributes,
                        spanStart: startTime,
                        parentSpanId: parentSpanId,
                        spanKind: kind,
                        spanLinks: links,
                        definitions: null);
        
                    // The span is encoded before its embedded events, so an oversized span fails
                    // before any of its events is processed.
                    if (!TryEncode(structuredEvent, rawEventMaximumContentLength, out var flatEvent, out errorMessage))
                    {
                        return false;
                    }

                    if (embeddedEvents != null)
                    {
                        foreach (var embeddedEvent in embeddedEvents)
                        {
                            var embeddedTimestamp = OpenTelemetryConvert.TimestampPairToDateTime(embeddedEvent.TimeUnixNano, 0, _clock);

                            // When the policy switches an event to server time, it is shifted by
                            // the span's delta if the result is valid, and otherwise pinned to the
                            // span's adjusted end time. For example, an event at 10:00:01 with a
                            // delta of 4:58 becomes 10:04:59.
                            if (timestampPolicy.UseServerTimestamp(embeddedTimestamp, out _))
                            {
                                if (timestampPolicy.IsValidDerivedTimestamp(embeddedTimestamp + deltaFromLogToIngestion))
                                {
                                    embeddedTimestamp += deltaFromLogToIngestion;
                                }
                                else
                                {
                                    embeddedTimestamp = timestamp;
                                }
                            }

                            // Null attributes are treated as an empty set.
                            var (embeddedProperties, embeddedMessageTemplate, embeddedMessageTemplateTokens, embeddedException) = OpenTelemetryMappingHelpers.UnpackAttributes(embeddedEvent.Attributes ?? Enumerable.Empty<KeyValue>());
                            embeddedProperties = UnflattenDottedPropertyNames.ProcessDottedPropertyNames(embeddedProperties);

                            string embeddedMessage;

                            if (embeddedMessageTemplate != null)
                            {
                                using var renderedTemplate = new LimitedStringWriter((long)rawEventMaximumContentLength);
                                OpenTelemetryMappingHelpers.RenderTemplate(embeddedMessageTemplate, embeddedProperties, embeddedMessageTemplateTokens, renderedTemplate);
                                if (renderedTemplate.ExceededLimit)
                                {
                                    errorMessage = "An embedded `Event` with message templating required more than the allowed expansion space.";
                                    return false;
                                }

                                embeddedMessage = renderedTemplate.ToString();
                            }
                            else
                            {
                                (embeddedMessage, embeddedMessageTemplate) = OpenTelemetryMappingHelpers.HeuristicGetMessage(embeddedEvent.Name, embeddedProperties, embeddedMessageTemplateTokens, rawEventMaximumContentLength);
                            }

                            var embeddedEventTypeTag = EventTypeHash.CalculateFrom(embeddedMessageTemplate);
                            // As for the span, applied properties overwrite same-named event
                            // properties after rendering.
                            foreach (var a in appliedProperties)
                            {
                                embeddedProperties[a.Name] = a.Value;
                            }
                    
                            // Embedded events reuse the span's trace id, span id, resource and
                            // scope, which ties them to their span.
                            var embeddedStructuredEvent = new StructuredEvent(
                                embeddedTimestamp,
                                0UL,
                                embeddedEventTypeTag,
                                // Embedded events inherit level from their span. This corresponds to the standard handling
                                // of exceptions etc in .NET, where the span will typically represent an HTTP request and
                                // therefore be configured to only emit error-level events when something pathological occurs.
                                // If an event in the span were, for instance, logged at Warning level, we would want to know
                                // about that.
                                level,
                                embeddedException,
                                embeddedMessage,
                                embeddedMessageTemplate,
                                embeddedProperties,
                                embeddedMessageTemplateTokens,
                                traceId: traceId,
                                spanId: spanId,
                                resource: resourceAttributes,
                                scope: scopeAttributes,
                                spanStart: null, parentSpanId: null, spanKind: null, spanLinks: null, definitions: null);

                            if (!TryEncode(embeddedStructuredEvent, rawEventMaximumContentLength, out var embeddedFlatEvent, out errorMessage))
                            {
                                return false;
                            }

                            // Embedded events are added before their span's own event.
                            output.Add((embeddedFlatEvent.Value, Schema));
                        }
                    }

                    output.Add((flatEvent.Value, Schema));
                }
            }
        }

        events = output.ToArray();
        errorMessage = null;
        return true;
    }
    
    /// <summary>
    /// Compares the encoded body length against the same limit used for template expansion.
    /// </summary>
    static bool TryEncode(StructuredEvent structuredEvent,
        ulong rawEventMaximumContentLength,
        [NotNullWhen(true)] out FlatEvent? flatEvent,
        [NotNullWhen(false)] out string? errorMessage)
    {
        var encodedEvent = EventEncoder.Encode(structuredEvent);
        if ((ulong)encodedEvent.Value.Length > rawEventMaximumContentLength)
        {
            errorMessage = "A `Span` exceeded the maximum event body size.";
            flatEvent = null;
            return false;
        }

        flatEvent = encodedEvent;
        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Only the first event that converts to an exception while exception is still null is
    /// consumed. Later exception-shaped events, and every other event, become embedded.
    /// embeddedEvents stays null when no event remains.
    /// </summary>
    static void MapSpanEvents(RepeatedField<Span.Types.Event> spanEvents, ref string? exception, out List<Span.Types.Event>? embeddedEvents)
    {
        embeddedEvents = null;
        foreach (var spanEvent in spanEvents)
        {
            // Null entries are skipped rather than embedded.
            if (spanEvent == null!)
                continue;

            // Unlike structured logs, the built-in source instrumentation for ASP.NET does not emit exception
            // attributes on the span itself, but represents them as separate events. We want events that have the
            // standard exception event structure to populate the exception field of the primary emitted event, so
            // we don't reference lazily here -- if they're there, the trace has an exception and we convert it
            // immediately (even if we discard if afterwards).
            if (exception == null && OpenTelemetryExceptionFormat.TryConvertException(spanEvent, out var spanException))
            {
                exception = spanException;
                continue;
            }
            
            embeddedEvents ??= new();
            embeddedEvents.Add(spanEvent);
        }
    }
}
