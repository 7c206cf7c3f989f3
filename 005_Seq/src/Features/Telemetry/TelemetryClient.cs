/*
 * Sends anonymised error events and hashed usage events to a remote Seq server through two
 * separate Serilog pipelines. Enable builds the pipelines and Disable or Dispose tears them down.
 * Emit (for errors) and WriteUsageEvent (for usage) write only while a pipeline exists and its
 * flag is set. All pipeline and flag changes happen under _sync, so a write never sees a pipeline
 * halfway through being replaced.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Seq.Api.Internal.Model.Telemetry;
using Seq.Engine.Time;
using Seq.Features.Telemetry.Enrichers;
using Seq.Features.Telemetry.Filters;
using Seq.Util.Cryptography;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Features.Telemetry;

class TelemetryClient : ILogEventSink, IDisposable
{
    /// <summary>
    /// Telemetry is set up only if the build is younger than this window, which is checked in
    /// Enable.
    /// </summary>
    static readonly TimeSpan TelemetryCollectionWindow = TimeSpan.FromDays(366);
    readonly Func<ILogEventSink>? _createTelemetrySink;
    readonly string? _telemetryServerUrl;
    readonly IClock _clock;
    readonly object _sync = new();

    bool _isUsageTelemetryEnabled;
    bool _isErrorTelemetryEnabled;
    Logger? _errorPipeline;
    Logger? _usagePipeline;
    
    /// <summary>
    /// Enable rejects error IDs of any other length, and the controller generates IDs of exactly
    /// this length.
    /// </summary>
    public const int TelemetryIdLength = 20;
    const int EventBodyLimitBytes = 16 * 1024;

    /// <summary>
    /// Each pipeline gets its own EventsPerDayFilter with these daily caps, so error and usage
    /// events are counted separately.
    /// </summary>
    const int ErrorEventsPerDayLimit = 100, ErrorEventsQueueSizeLimit = 10;
    const int UsageEventsPerDayLimit = 1000, UsageEventsQueueSizeLimit = 10;

    const string TelemetryIdPropertyName = "TelemetryId";
    const string TelemetryProductPropertyName = "TelemetryProduct";
    const string TelemetryProductVersionPropertyName = "TelemetryProductVersion";
    const string TelemetryReplyEmailPropertyName = "TelemetryReplyEmail";

    public TelemetryClient(string telemetryServerUrl, IClock clock)
    {
        _telemetryServerUrl = telemetryServerUrl;
        _clock = clock;
    }

    public TelemetryClient(Func<ILogEventSink> createTelemetrySink, IClock clock)
    {
        _createTelemetrySink = createTelemetrySink;
        _clock = clock;
    }

    /// <summary>
    /// Caches the hash for each userId. Entries are keyed by userId alone, so the salt passed on a
    /// user's first call fixes that user's hash for the life of this client.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _userHashes = new();
    
    public void Emit(LogEvent logEvent)
    {
        lock(_sync)
        {
            // The comparison uses the enum's numeric order, so Error and Fatal both count as
            // errors.
            var isError = (int) logEvent.Level >= (int) LogEventLevel.Error;
            if (_errorPipeline != null &&
                isError &&
                _isErrorTelemetryEnabled)
            {
                // The event is stripped by TelemetryEvent.FromLogEvent before it is written, so
                // property values and exception messages beyond a short preview are never sent.
                _errorPipeline.Write(TelemetryEvent.FromLogEvent(logEvent));
            }
        }
    }

    public void WriteUsageEvent(UsageTelemetryEventPart logEvent, string userId, string usageSalt)
    {
        // The hash is computed outside the lock. GetOrAdd may run the factory more than once when
        // calls race, but the result is the same for the same inputs.
        var usageHash = _userHashes.GetOrAdd(userId, _ =>
        {
            // Produces a shortened hash without revealing the plaintext userId to the analysis stream.
            return Convert.ToHexString(
                PasswordHash.Calculate(userId, Encoding.UTF8.GetBytes(usageSalt)))[..16];
        });
        
        // The lock keeps Disable or Enable from disposing the pipeline while this event is being
        // built and written.
        lock (_sync)
        {
            if (_isUsageTelemetryEnabled &&
                _usagePipeline != null)
            {
                // The hash is attached as a property, so the raw userId never reaches the
                // pipeline.
                var logger = _usagePipeline.ForContext("TelemetryUserHash", usageHash);
                
                if (logEvent.TelemetryEventData != null)
                {
                    // Property names are preserved as-is.
                    foreach (var property in logEvent.TelemetryEventData)
                    {
                        // Each ForContext call returns a new logger. If two keys are the same, the
                        // later value replaces the earlier one on the event.
                        logger = logger.ForContext(property.Key, property.Value);
                    }
                }
                    
                logger.Information("Telemetry event {TelemetryEventName}", logEvent.TelemetryEventName);
            }    
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            ClearPipeline();
        }
    }

    public void Enable(string errorTelemetryServerId, string usageTelemetryServerId, string? replyEmail, bool isErrorTelemetryEnabled, bool isUsageTelemetryEnabled)
    {
        // Validation happens before the build-age check and the lock, so bad input throws even
        // when telemetry would be skipped.
        if (errorTelemetryServerId == null)
            throw new ArgumentNullException(nameof(errorTelemetryServerId));
        
        if (errorTelemetryServerId.Length != TelemetryIdLength)
            throw new ArgumentOutOfRangeException(nameof(errorTelemetryServerId));

        // verify build date is the past year
        if (_clock.UtcNow - Program.BuildTimestamp >= TelemetryCollectionWindow)
        {
            // When the build is too old, this method returns before taking the lock, so the
            // existing flags and pipelines are left exactly as they were.
            Log.Information(
                "Skipping telemetry client setup; the build timestamp {BuildTimestamp} is more than {TelemetryCollectionWindow} ago",
                Program.BuildTimestamp,
                TelemetryCollectionWindow);
            return;
        }
        
        lock (_sync)
        {
            _isErrorTelemetryEnabled = isErrorTelemetryEnabled;
            _isUsageTelemetryEnabled = isUsageTelemetryEnabled;

            // Any previous pipelines are disposed before new ones are built, so calling Enable
            // again replaces them rather than adding more.
            ClearPipeline();
            
            var telemetryIdProperty = new LogEventProperty(
                TelemetryIdPropertyName,
                new ScalarValue(errorTelemetryServerId));
            
            var productProperty = new LogEventProperty(
                TelemetryProductPropertyName,
                new ScalarValue("Seq"));
            
            var productVersionProperty = new LogEventProperty(
                TelemetryProductVersionPropertyName,
                new ScalarValue(Program.Version));

            // The error pipeline carries the error telemetry ID, the product name and the product
            // version on every event, all forced over any same-named properties.
            var errorPipelineLogger = new LoggerConfiguration()
                .Enrich.With(new ForcedPropertyEnricher(telemetryIdProperty))
                .Enrich.With(new ForcedPropertyEnricher(productProperty))
                .Enrich.With(new ForcedPropertyEnricher(productVersionProperty))
                .Filter.With(new EventsPerDayFilter(ErrorEventsPerDayLimit));

            LogEventProperty? replyEmailLogProperty = null;
            // A blank or whitespace-only email adds no property. A non-blank email is trimmed and
            // attached only to the error pipeline, never to usage events.
            if (!string.IsNullOrWhiteSpace(replyEmail))
            {
                replyEmailLogProperty = new LogEventProperty(
                    TelemetryReplyEmailPropertyName,
                    new ScalarValue(replyEmail.Trim()));

                errorPipelineLogger = errorPipelineLogger.Enrich.With(
                    new ForcedPropertyEnricher(replyEmailLogProperty));
            }

            // With the sink-factory constructor, errors go to the supplied sink. Otherwise they
            // are posted to the telemetry server URL, using the server ID as the API key.
            if (_createTelemetrySink != null)
            {
                errorPipelineLogger.WriteTo.Sink(_createTelemetrySink());
            }
            else
            {
                errorPipelineLogger.WriteTo
                    .Seq(_telemetryServerUrl!,
                        batchPostingLimit: UsageEventsPerDayLimit,
                        apiKey: errorTelemetryServerId,
                        eventBodyLimitBytes: EventBodyLimitBytes,
                        queueSizeLimit: ErrorEventsQueueSizeLimit,
                        messageHandler: Util.Http.HttpStack.CreateMessageHandler());
            }
            
            _errorPipeline = errorPipelineLogger.CreateLogger();

            // The usage pipeline is built only when a server URL exists. With the sink-factory
            // constructor the URL is null, so no usage pipeline is created and WriteUsageEvent
            // sends nothing.
            if (!string.IsNullOrEmpty(_telemetryServerUrl))
            {
                _usagePipeline = new LoggerConfiguration()
                    .Enrich.With(new ForcedPropertyEnricher(
                        new LogEventProperty(TelemetryIdPropertyName,
                            new ScalarValue(usageTelemetryServerId))))
                    .Enrich.With(new ForcedPropertyEnricher(productProperty))
                    .Enrich.With(new ForcedPropertyEnricher(productVersionProperty))
                    .Filter.With(new EventsPerDayFilter(UsageEventsPerDayLimit))
                    .WriteTo
                    .Seq(_telemetryServerUrl,
                        batchPostingLimit: UsageEventsPerDayLimit,
                        apiKey: usageTelemetryServerId,
                        eventBodyLimitBytes: EventBodyLimitBytes,
                        queueSizeLimit: UsageEventsQueueSizeLimit,
                        messageHandler: Util.Http.HttpStack.CreateMessageHandler())
                    .CreateLogger();
            }
        }
    }

    public void Disable()
    {
        lock (_sync)
        {
            _isErrorTelemetryEnabled = false;
            _isUsageTelemetryEnabled = false;
            
            ClearPipeline();
        }
    }

    /// <summary>
    /// Each field is set to null before its logger is disposed, so nothing can write to a disposed
    /// logger through the field. Callers hold _sync.
    /// </summary>
    void ClearPipeline()
    {
        var pipeline = _errorPipeline;
        _errorPipeline = null;
        pipeline?.Dispose();
        
        var usagePipeline = _usagePipeline;
        _usagePipeline = null;
        usagePipeline?.Dispose();
    }
}
