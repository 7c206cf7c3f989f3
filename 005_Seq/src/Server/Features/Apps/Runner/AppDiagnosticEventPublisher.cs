/*
 * Turns one line of compact JSON (CLEF) produced by a hosted app's diagnostics into a stored event
 * attributed to that app. Publish parses the text and encodes it with the diagnostic input's
 * applied properties and client timestamps. It then checks the input's ingestion gate and adds the
 * event to the event store, updating per-input and server-wide counters at each stage. MakeWarning
 * renders a Serilog template into text of the same compact JSON form.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.InputOutput.Ingestion;
using Seq.Server.Features.Inputs;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Seq.Server.Features.Apps.Runner;

class AppDiagnosticEventPublisher : IAppDiagnosticEventPublisher
{
    readonly IEventStore _eventStore;
    /// <summary>
    /// Date parsing is off, so timestamp strings reach the encoder as written rather than as
    /// converted DateTime values.
    /// </summary>
    readonly JsonSerializer _rawSerializer = JsonSerializer.Create(new JsonSerializerSettings{DateParseHandling = DateParseHandling.None});
    readonly ILogger _log = global::Serilog.Log.ForContext<AppDiagnosticEventPublisher>();
    readonly IDataStore _dataStore;

    public AppDiagnosticEventPublisher(IEventStore eventStore, IDataStore dataStore)
    {
        _eventStore = eventStore;
        _dataStore = dataStore;
    }

    public void Publish(Input diagnosticInput, string clef)
    {
        var tr = new StringReader(clef);
        var jr = new JsonTextReader(tr);
        var token = _rawSerializer.Deserialize<JToken>(jr);

        if (token == null)
        {
            IngestionLog.Log.ForContext<AppDiagnosticEventPublisher>().Debug("Failed to deserialize app diagnostic output");
            // Empty input or a JSON null yields no token; such payloads are counted as invalid on
            // both the input and the server metrics, then dropped.
            diagnosticInput.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();
            return;
        }

        // Diagnostic events always use client timestamps.
        var timestampPolicy = new AlwaysUseClientTimestamps();

        var fullyAppliedProperties = diagnosticInput.InputSettings.AppliedProperties;

        if (!IngestEncoder.FromClefFormat(
                1,
                token,
                fullyAppliedProperties,
                timestampPolicy,
                2 * 128 * 1024,
                out var flatEvent,
                out var errorMessage))
        {
            _log.Error("Unable to publish an internal app diagnostic event: {Error}", errorMessage!);

            IngestionLog.Log.ForContext<AppDiagnosticEventPublisher>().Debug("Unable to publish an internal app diagnostic event: {Error}", errorMessage!);
            diagnosticInput.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();
            return;
        }

        // Arrival is counted before the ingestion check, so events the input refuses still appear
        // as arrived but not as ingested.
        diagnosticInput.ArrivedEvents.Increment();
        ServerMetrics.ArrivedEvents.Increment();

        if (!diagnosticInput.CanIngest(_dataStore, flatEvent.Value))
            return;

        var payloadBytes = flatEvent.Value.Value.Length;
        _eventStore.Add(new[] { flatEvent.Value });

        diagnosticInput.IngestedBytes.Measure(payloadBytes);
        diagnosticInput.IngestedEvents.Increment();
        ServerMetrics.IngestedData.Add(payloadBytes);
        ServerMetrics.IngestedEvents.Increment();
    }

    public static string MakeWarning(Exception exception, string messageTemplate, params object[] propertyValues)
    {
        // Binds the property values into the template as Serilog does, giving a Warning event
        // stamped with the current UTC time and carrying the exception.
        Log.BindMessageTemplate(messageTemplate, propertyValues, out var parsedTemplate, out var boundProperties);
        var subject = new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Warning, exception, parsedTemplate, boundProperties);
        
        var sw = new StringWriter();
        new CompactJsonFormatter().Format(subject, sw);
    
        return sw.ToString();
    }    
}
