/*
 * Accepts batches of log events posted to api/events/raw and appends the ones that pass the input
 * filter to the event store. Ingest first checks the API key, free storage and declared content
 * length. TryParseBody then picks the newline-delimited CLEF parser or the single-object parser,
 * and each parser returns either every event or none. Ingest then applies the input's filter,
 * writes, and updates the shared and per-key counters. A hook registered in the constructor adds
 * CORS headers to the responses, including OPTIONS preflight replies.
 */
using Flare.Storage;
using Nancy;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SerilogTimings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Flare;
using Flare.Events;
using Seq.Api;
using Seq.Api.Model;
using Seq.Api.Model.Events;
using Seq.Api.Model.LogEvents;
using Seq.Server.Data.Documents.Inputs;
using Seq.Server.Features.Inputs;
using Seq.Server.Features.Settings;
using Seq.Server.Storage;
using Serilog;
using Seq.Server.Features.Diagnostics;
using Seq.Server.Features.DiskStorage;

namespace Seq.Server.Web.Api
{
    // Wire format:  http://clef-json.org/
    class RawEventsModule : SeqNancyModule
    {
        readonly Lazy<IEventStore> _store;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<InputApiKeyCache> _inputApiKeys;
        readonly Lazy<SharedPerformanceCounters> _sharedCounters;
        readonly Lazy<StorageTracker> _storageTracker;
        /// <summary>
        /// DateParseHandling.None keeps date-like JSON strings as plain strings in the parsed
        /// JObject, so Json.NET does not turn them into DateTime values before the normalizer sees
        /// them.
        /// </summary>
        readonly JsonSerializer _rawSerializer = JsonSerializer.Create(
            new JsonSerializerSettings()
            {
                DateParseHandling = DateParseHandling.None,
            });

        /// <summary>
        /// Dependencies are Lazy, so each is resolved on first use of Value rather than when the
        /// module is built. The base path makes the two routes below answer at api/events/raw.
        /// </summary>
        public RawEventsModule(
            Lazy<IEventStore> store,
            Lazy<SystemSettings> settings,
            Lazy<InputApiKeyCache> inputApiKeys,
            Lazy<SharedPerformanceCounters> sharedCounters,
            Lazy<StorageTracker> storageTracker)
            : base("api/events/raw")
        {
            _store = store;
            _settings = settings;
            _inputApiKeys = inputApiKeys;
            _sharedCounters = sharedCounters;
            _storageTracker = storageTracker;

            Post["/"] = _ => Ingest();
            // Preflight requests only need a 200; the after-pipeline hook adds the headers that
            // make the reply useful.
            Options["/"] = _ => HttpStatusCode.OK;

            // Runs after this module's route handlers have produced a response, and adds CORS
            // headers only when the request carried an Origin header.
            After.AddItemToEndOfPipeline(ctx =>
            {
                // Ensure CORS permits cross-domain ingestion from browsers
                if (!ctx.Request.Headers.Keys.Contains("Origin"))
                    return;

                // Echo the Origin value in the allow header; no security is added by CORS.
                var accessControlAllowOrigin = string.Join(" ", ctx.Request.Headers["Origin"]);
                // A header can hold several values, so they are joined with spaces into a single
                // header value.
                ctx.Response.Headers["Access-Control-Allow-Origin"] = accessControlAllowOrigin;
                
                // Only preflight (OPTIONS) requests get the allowed methods and headers; a POST
                // gets only the origin echo.
                if (ctx.Request.Method != "OPTIONS")
                    return;
                
                // Permit API keys or any other allowed headers listed in the request as general headers to include
                // in requests. This provides a workaround for browsers not supporting 'Access-Control-Allow-Origin: *'.
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
                if (ctx.Request.Headers.Keys.Contains("Access-Control-Request-Headers"))
                {
                    // Each header the browser asked for is allowed back, so for requested values A
                    // and B the reply is "A, B".
                    var listedHeaders = string.Join(", ", ctx.Request.Headers["Access-Control-Request-Headers"]);
                    ctx.Response.Headers["Access-Control-Allow-Headers"] = listedHeaders;
                }
            });
        }

        /// <summary>
        /// Shortcut to the shared ingestion logger used by every rejection path below.
        /// </summary>
        static ILogger IngestionLog => Seq.Server.Features.Diagnostics.IngestionLog.Log;

        Response Ingest()
        {
            ApiKey apiKey;
            // A missing or invalid key is rejected only when the setting requires keys; otherwise
            // the request continues and the default input is used when apiKey is null.
            if (!TryGetCurrentApiKey(out apiKey) && _settings.Value.Current.RequireApiKeyForWritingEvents)
            {
                _sharedCounters.Value.UnauthorizedPayloads.Measure();
                IngestionLog.ForContext<EventsModule>().Debug("Rejecting payload from {ClientHostIP} due to missing or invalid API key", Request.UserHostAddress);
                return Forbidden("An API key is required for writing events.");
            }

            // The input object supplies the filter, per-key counters and the ApiKey passed to the
            // parsers, so keyless requests still get an ApiKey from the default input.
            var inputApiKey = apiKey != null ? _inputApiKeys.Value.GetOrAdd(apiKey) : _inputApiKeys.Value.GetDefault();
            // A null filter means every parsed event is accepted.
            var inputFilter = inputApiKey.Filter;

            // Checked before the body is read, so no parsing work is done for a payload that could
            // not be stored.
            if (_storageTracker.Value.IsExhausted)
            {
                IngestionLog.ForContext<EventsModule>().Debug("Rejecting payload because storage is exhausted");
                return Error(HttpStatusCode.ServiceUnavailable, "Free storage space on this server has dropped below the configured limit.");
            }

            // Uses the declared Content-Length for the whole request; per-event size limits are
            // enforced separately inside the parsers.
            if (Request.Headers.ContentLength > _settings.Value.Current.RawPayloadMaximumContentLength)
            {
                _sharedCounters.Value.InvalidPayloads.Measure();
                IngestionLog.ForContext<EventsModule>().Debug("Rejecting payload from {ClientHostIP} due to excessive size of {ContentLength} bytes", Request.UserHostAddress, Request.Headers.ContentLength);
                return Error(HttpStatusCode.RequestEntityTooLarge, $"Maximum raw payload content length of {_settings.Value.Current.RawPayloadMaximumContentLength} bytes exceeded.");
            }

            StorageEventCreationData[] all;
            string errorMessage;
            // Any parse or validation failure rejects the whole batch with 400, and nothing from
            // it is stored.
            if (!TryParseBody(inputApiKey.ApiKey, out all, out errorMessage))
                return BadRequest(errorMessage);

            // incomingEvents is sized for the whole batch and filled from the front, so
            // incomingCount marks how much is used. For example, if 5 events parse and 3 pass the
            // filter, slots 0 to 2 hold them and slots 3 and 4 stay null.
            var incomingBodyLength = 0;
            var incomingEvents = new StorageEventCreationData[all.Length];
            int incomingCount = 0;
            foreach (var e in all)
            {
                if (inputFilter == null || inputFilter.Includes(e.ToEphemeralStructuredEvent()))
                {
                    incomingEvents[incomingCount] = e;
                    ++incomingCount;
                    // Ingested bytes count only the stored document size of accepted events.
                    incomingBodyLength += e.Document.Length;
                }
            }

            // Passed to every store write so the flush behaviour follows the current setting.
            var flush = _settings.Value.Current.LazilyFlushEventWrites;
            try
            {
                // When every event passed, the array is written as is. Otherwise only the first
                // incomingCount entries are copied out, and when none passed the store is not
                // called at all.
                if (incomingCount == incomingEvents.Length)
                    _store.Value.Add(incomingEvents, flush);
                else if (incomingCount > 0)
                    _store.Value.Add(incomingEvents.Take(incomingCount).ToArray(), flush);
            }
            catch (Exception ex)
            {
                // A failed write returns 500 before any counter is updated, so the counters below
                // reflect only successful writes.
                IngestionLog.ForContext<EventsModule>().Debug(ex, "Exception raised when writing to event storage");
                return Error(HttpStatusCode.InternalServerError, "An error occurred writing to event storage.");
            }

            // Arrivals counts every parsed event and Influx only the stored ones; with 5 parsed
            // and 3 kept these measure 5 and 3.
            _sharedCounters.Value.Arrivals.Measure(incomingEvents.Length);
            _sharedCounters.Value.Influx.Measure(incomingCount);
            _sharedCounters.Value.IngestedBytes.Measure(incomingBodyLength);

            inputApiKey.Influx.Measure(incomingCount);
            inputApiKey.Arrivals.Measure(incomingEvents.Length);
            
            var result = new EventInputResultPart();
            // The response carries MinimumLevelAccepted only when the key defines a minimum level.
            if (inputApiKey.ApiKey.MinimumLevel != null)
                result.MinimumLevelAccepted = inputApiKey.ApiKey.MinimumLevel.Value;

            var response = Json(result);
            // 201 is returned even when the filter dropped every event.
            response.StatusCode = HttpStatusCode.Created;
            return response;
        }

        /// <summary>
        /// Reads straight from the underlying input stream held by the self-host request body.
        /// </summary>
        Stream RawInputStream => ((RawRequestStream)Request.Body).InputStream;

        bool TryParseBody(ApiKey apiKey, out StorageEventCreationData[] events, out string errorMessage)
        {
            // CLEF is chosen when the content type starts with the CLEF media type, so a suffix
            // such as "; charset=utf-8" still matches, or when the clef query value is truthy.
            // Anything else goes to the single-object parser.
            if (Request.Headers.ContentType.StartsWith("application/vnd.serilog.clef") ||
                Request.Query.clef)
                return TryParseClefBody(apiKey, out events, out errorMessage);

            return TryParseRawFormatBody(apiKey, out events, out errorMessage);
        }

        /// <summary>
        /// Reads the body one line at a time, one JSON event per line. Blank lines are skipped but
        /// still counted, so error messages refer to physical line numbers. The first bad line
        /// aborts and leaves events null.
        /// </summary>
        bool TryParseClefBody(ApiKey apiKey, out StorageEventCreationData[] events, out string errorMessage)
        {
            events = null;

            var coll = new List<StorageEventCreationData>();
            var streamReader = new StreamReader(RawInputStream);
            var rawLine = streamReader.ReadLine();
            var lineNumber = 1;
            while (rawLine != null)
            {
                if (!string.IsNullOrWhiteSpace(rawLine))
                {
                    // The limit is compared against the raw line's character count, before any
                    // parsing.
                    if (rawLine.Length > _settings.Value.Current.RawEventMaximumContentLength)
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure();
                        // The logged excerpt is the smaller of 1024 and the limit. The line is
                        // longer than the limit, so Substring stays in range. With a limit of 500
                        // and a 700-character line, the first 500 characters are used.
                        var begin = (int)Math.Min(_settings.Value.Current.RawEventMaximumContentLength, 1024);
                        var start = rawLine.Substring(0, begin);
                        IngestionLog.ForContext<RawEventsModule>().Debug("Rejecting CLEF payload from {ClientHostIP} due to oversized event; first {StartToLog} chars of {EventSize}: {DocumentStart:l}", Request.UserHostAddress, begin, rawLine.Length, start);
                        errorMessage = $"The event on line {lineNumber} exceeded the maximum event body size; first {begin} chars: {start}.";
                        return false;
                    }

                    JObject jo;
                    try
                    {
                        // Each line is parsed on its own, so one line cannot run into the next.
                        jo = _rawSerializer.Deserialize<JObject>(new JsonTextReader(new StringReader(rawLine)));
                    }
                    catch (HttpListenerException ex)
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure();
                        IngestionLog.ForContext<RawEventsModule>().Debug(ex, "HTTP connection from {ClientHostIP} was dropped during CLEF payload ingestion, item could not be parsed", Request.UserHostAddress);
                        errorMessage = $"Invalid raw event JSON, item on line {lineNumber} could not be parsed.";
                        return false;
                    }
                    catch (Exception ex)
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure();
                        IngestionLog.ForContext<RawEventsModule>().Debug(ex, "Rejecting CLEF payload from {ClientHostIP} due to invalid JSON, item could not be parsed", Request.UserHostAddress);
                        errorMessage = $"Invalid raw event JSON, item on line {lineNumber} could not be parsed.";
                        return false;
                    }

                    StorageEventCreationData incoming;
                    string errorText;
                    // The line number goes to the normalizer, and its error text is returned to
                    // the client as is.
                    if (!StorageEventNormalizer.FromClefFormat(lineNumber, jo, apiKey, out incoming, out errorText))
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure();
                        IngestionLog.ForContext<RawEventsModule>().Debug("Rejecting CLEF payload from {ClientHostIP} due to invalid event JSON structure: {NormalizationError}", Request.UserHostAddress, errorText);
                        errorMessage = errorText;
                        return false;
                    }

                    coll.Add(incoming);
                }

                rawLine = streamReader.ReadLine();
                // Advanced for every line read, blank or not, to keep the numbering aligned with
                // the body.
                ++lineNumber;
            }

            events = coll.ToArray();
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Expects the whole body to be one JSON object whose "events" or "Events" property is an
        /// array. The exact-case names are tried in that order, and any invalid or oversized event
        /// rejects the batch.
        /// </summary>
        bool TryParseRawFormatBody(ApiKey apiKey, out StorageEventCreationData[] events, out string errorMessage)
        {
            events = null;

            JObject jo;
            try
            {
                // The whole body is read and parsed in a single pass.
                jo = _rawSerializer.Deserialize<JObject>(new JsonTextReader(new StreamReader(RawInputStream)));
            }
            catch (HttpListenerException ex)
            {
                _sharedCounters.Value.InvalidPayloads.Measure();
                IngestionLog.ForContext<RawEventsModule>().Debug(ex, "HTTP connection from {ClientHostIP} was dropped during ingestion, request body could not be parsed", Request.UserHostAddress);
                errorMessage = "Invalid raw event JSON, body could not be parsed.";
                return false;
            }
            catch (Exception ex)
            {
                _sharedCounters.Value.InvalidPayloads.Measure();
                IngestionLog.ForContext<RawEventsModule>().Debug(ex, "Rejecting payload from {ClientHostIP} due to invalid JSON, request body could not be parsed", Request.UserHostAddress);
                errorMessage = "Invalid raw event JSON, body could not be parsed.";
                return false;
            }

            JToken jsonEventArray;
            // jo is null when the body holds no JSON token, which is rejected the same way as a
            // missing events property.
            if (jo == null || (!jo.TryGetValue("events", StringComparison.Ordinal, out jsonEventArray) &&
                               !jo.TryGetValue("Events", StringComparison.Ordinal, out jsonEventArray)))
            {
                _sharedCounters.Value.InvalidPayloads.Measure();
                IngestionLog.ForContext<RawEventsModule>().Debug("Rejecting payload from {ClientHostIP} due to invalid JSON structure", Request.UserHostAddress);
                errorMessage = "Invalid raw event JSON, body must contain an 'Events' array.";
                return false;
            }

            // A present but non-array property, such as {"Events": {}}, gets its own error
            // message.
            var eventArray = jsonEventArray as JArray;
            if (eventArray == null)
            {
                _sharedCounters.Value.InvalidPayloads.Measure();
                IngestionLog.ForContext<RawEventsModule>().Debug("Rejecting payload from {ClientHostIP} due to invalid Events property structure", Request.UserHostAddress);
                errorMessage = "Invalid raw event JSON, the 'Events' property must be an array.";
                return false;
            }

            // Pre-sized to the array's count; every slot is filled because any failing element
            // returns early.
            var all = new StorageEventCreationData[eventArray.Count];
            var i = 0;
            foreach (dynamic jsonEvent in eventArray)
            {
                StorageEventCreationData evt;
                string validationError;
                if (!StorageEventNormalizer.FromRawFormat(jsonEvent, apiKey, out evt, out validationError))
                {
                    _sharedCounters.Value.InvalidPayloads.Measure();
                    IngestionLog.ForContext<RawEventsModule>().Debug("Rejecting payload from {ClientHostIP} due to invalid event JSON structure: {NormalizationError}", Request.UserHostAddress, validationError);
                    errorMessage = validationError;
                    return false;
                }

                // Unlike the CLEF path, size is checked after normalization, against the stored
                // document's length.
                if (evt.Document.Length > _settings.Value.Current.RawEventMaximumContentLength)
                {
                    _sharedCounters.Value.InvalidPayloads.Measure();
                    var begin = (int)Math.Min(_settings.Value.Current.RawEventMaximumContentLength, 1024);
                    // The stored document is decoded back to text only to build the excerpt for
                    // the log and the error.
                    var start = MemoryEncoding.Serializer.Decode(evt.Document).Substring(0, begin);
                    IngestionLog.ForContext<RawEventsModule>().Debug("Rejecting payload from {ClientHostIP} due to oversized event; first {StartToLog} chars of {EventSize}: {DocumentStart:l}", Request.UserHostAddress, begin, evt.Document.Length, start);
                    errorMessage = $"An event exceeded the maximum event body size; first {begin} chars: {start}.";
                    return false;
                }

                all[i] = evt;
                ++i;
            }

            events = all;
            errorMessage = null;
            return true;
        }

        protected override bool IsAuthorized()
        {
            // Only DELETE requires an administrator; every other method passes this check.
            return Request.Method != "DELETE" || CurrentPrincipal.IsAdministrator;
        }
    }
}
