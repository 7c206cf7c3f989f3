/*
 * Turns an OTLP logs export request into encoded Seq events by walking resources, then scopes,
 * then log records. OpenTelemetryMappingHelpers splits each record's attributes into ordinary
 * properties, a message template, renderings and an exception string. The message text is then
 * chosen or rendered, user-applied properties are laid over the attributes, and EventEncoder
 * encodes the result. Resource and scope attributes are gathered once per resource or scope and
 * shared by every record beneath it. Any oversize record fails the whole request, so the caller
 * gets either every event or an error message with no events.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf.Collections;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using Seq.Data.Shared;
using Seq.Engine.Flat;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.InputOutput.Ingestion;
using Seq.Util.Collections;
using Seq.Util.IO;

namespace Seq.Server.Features.OpenTelemetry;

class OpenTelemetryLogRecordMapping(IClock clock) : IOpenTelemetryServiceRequestMapping<ExportLogsServiceRequest>
{
    public bool ReadFromServiceRequest(
        ExportLogsServiceRequest request,
        ulong rawEventMaximumContentLength,
        ITimestampPolicy timestampPolicy,
        IReadOnlyList<EventProperty> appliedProperties,
        [NotNullWhen(true)] out FlatEvent[]? events,
        [NotNullWhen(false)] out string? errorMessage)
    {
        events = null;

        // A request with no resource entries at all is rejected, while null collections at the
        // lower levels are just skipped.
        if (request.ResourceLogs is null)
        {
            errorMessage = "Protobuf payload was malformed, no resource spans.";
            return false;
        }

        var convertedEvents = new List<FlatEvent>();

        foreach (var resourceLogs in request.ResourceLogs)
        {
            if (resourceLogs.ScopeLogs is null) continue;

            var resourceProperties = OpenTelemetryMappingHelpers.CollectAttributes(resourceLogs.Resource?.Attributes);

            foreach (var scopeLogs in resourceLogs.ScopeLogs)
            {
                if (scopeLogs.LogRecords is null) continue;

                var scopeProperties = OpenTelemetryMappingHelpers.CollectScopeAttributes(scopeLogs.Scope);
                
                foreach (var logRecord in scopeLogs.LogRecords)
                {
                    var traceId = OpenTelemetryConvert.NonEmptyBytesToHexString(logRecord.TraceId);
                    var spanId = OpenTelemetryConvert.NonEmptyBytesToHexString(logRecord.SpanId);

                    var (allMappedAttributes, maybeMessageTemplate, maybeRenderings, maybeExceptionString) = OpenTelemetryMappingHelpers.UnpackAttributes(logRecord.Attributes);

                    // Dotted-name processing runs before any rendering, so template placeholders
                    // are resolved against the processed names. The user-applied properties are
                    // merged only later, so they never feed the message text.
                    allMappedAttributes = allMappedAttributes.ProcessDottedPropertyNames();

                    var timestamp = OpenTelemetryConvert.TimestampPairToDateTime(
                        logRecord.TimeUnixNano,
                        logRecord.ObservedTimeUnixNano,
                        clock);

                    // The ingestion timestamp policy may replace the record's own time with the
                    // server's time, which is then converted to UTC.
                    if (timestampPolicy.UseServerTimestamp(timestamp, out var serverTimestamp))
                    {
                        timestamp = serverTimestamp.Value.UtcDateTime;
                    }
                    
                    string messageText;

                    // An OpenTelemetry message can be either a template with or without an extant template map,
                    // or the whole text. This inference process should mostly work, if there's an error processing
                    // and the message is the full thing, the whole thing is treated as plaintext.
                    var simpleBodyText = string.IsNullOrWhiteSpace(logRecord.Body?.StringValue) ? null : logRecord.Body?.StringValue;
                    // Four cases follow. With neither a body nor a template, the placeholder "(No
                    // message)" serves as both text and template. With both, the body is taken as
                    // already-rendered text and the template is kept for the event type. With only
                    // a template, it is rendered against the attributes. With only a body,
                    // HeuristicGetMessage decides whether the body is itself a template.
                    if (simpleBodyText is null && maybeMessageTemplate is null)
                    {
                        messageText = maybeMessageTemplate = "(No message)";
                    }
                    else if (maybeMessageTemplate is not null && simpleBodyText is not null)
                    {
                        messageText = simpleBodyText;
                    }
                    else if (maybeMessageTemplate is not null)
                    {
                        // Rendering is capped at the event size limit, so a template with huge
                        // expansions cannot build an unbounded string. Going past the cap fails
                        // the whole request.
                        using var templateOutput = new LimitedStringWriter(
                            (long)rawEventMaximumContentLength);
                        OpenTelemetryMappingHelpers.RenderTemplate(maybeMessageTemplate, allMappedAttributes, maybeRenderings, templateOutput);
                        if (templateOutput.ExceededLimit)
                        {
                            errorMessage =
                                $"A `LogRecord` required excessive message template expansion space (limit: {rawEventMaximumContentLength} bytes).";
                            return false;
                        }

                        messageText = templateOutput.ToString();
                    }
                    // message type == null, messageText == null
                    else if (maybeMessageTemplate is null)
                    {
                        (messageText, maybeMessageTemplate) = OpenTelemetryMappingHelpers.HeuristicGetMessage(
                            simpleBodyText!, // Can't be null, already checked
                            allMappedAttributes,
                            maybeRenderings,
                            rawEventMaximumContentLength);
                    }
                    else
                        throw new UnreachableException();

                    // The level comes from the numeric severity when it maps to a name. Otherwise
                    // the record's own severity text is used.
                    var level = OpenTelemetryConvert.SeverityNumberToLevelName(logRecord.SeverityNumber) ??
                                logRecord.SeverityText;

                    // Merge with the properties the user supplied, which override everything else
                    foreach (var prop in appliedProperties)
                        allMappedAttributes[prop.Name] = prop.Value;

                    // Preserve ExceptionString if it exists as well
                    var structuredEvent = new StructuredEvent(
                        timestamp: timestamp,
                        id: 0, // set by pipeline
                        eventType: EventTypeHash.CalculateFrom(maybeMessageTemplate),
                        level: level,
                        exception: maybeExceptionString,
                        messageText,
                        maybeMessageTemplate,
                        allMappedAttributes,
                        attributeRenderings: maybeRenderings,
                        // have to JSON encode this, and it can be incoherent.
                        // in this case it will fail noClobberIntoMutable which is... not nice, don't send bad trace ids.
                        traceId: traceId,
                        spanId: spanId,
                        resourceAttributes: resourceProperties,
                        scopeAttributes: scopeProperties);

                    // The limit is checked on the encoded length, after the rendered message and
                    // all properties are in place. For example, with a limit of 262144 bytes, a
                    // record that encodes to 262145 bytes rejects the whole request.
                    var evt = EventEncoder.Encode(structuredEvent);

                    if ((ulong)evt.Value.Length > rawEventMaximumContentLength)
                    {
                        errorMessage = $"A `LogRecord` exceeded the maximum event body size (measured: {evt.Value.Length}, limit: {rawEventMaximumContentLength} bytes).";
                        return false;
                    }
                    
                    convertedEvents.Add(evt);
                }
            }
        }

        // Reached only when every record passed its checks, and the events keep the request's
        // order.
        events = convertedEvents.ToArray();

        errorMessage = null;
        return true;
    }
}
