/*
 * Accepts POSTed event batches at api/events/raw, either as CLEF (one JSON object per line, chosen
 * by a clef query flag or a CLEF content type) or as one JSON object holding an Events array.
 * Ingest checks the API key requirement, storage exhaustion and the declared body size, then
 * TryParseBody hands the body to one parser. That parser normalizes every event into
 * StorageEventCreationData or rejects the whole payload with a message for the client. Events that
 * pass the key's filter are written to the store in one call. Global and per-key counters for
 * arrivals, influx and bytes are then updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Flare;
using Flare.Events;
using Flare.Events.Filters;
using Flare.Events.Parsing;
using Flare.Storage;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Api.Model.Events;
using Seq.Api.Model.LogEvents;
using Seq.Server.Data.Inputs;
using Seq.Server.Data.Security;
using Seq.Server.Features.DiskStorage;
using Seq.Server.Features.Diagnostics;
using Seq.Server.Features.Inputs;
using Seq.Server.Features.Settings;
using Seq.Server.Storage;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api
{
    [Route("api/events/raw")]
    class RawEventsController : SeqAspNetCoreController
    {
        /// <summary>
        /// Dependencies are Lazy, so each is resolved only when a request first reads its Value. A
        /// request rejected for exhausted storage, for example, never resolves the store.
        /// </summary>
        readonly Lazy<IEventStore> _store;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<InputApiKeyCache> _inputApiKeys;
        readonly Lazy<SharedPerformanceCounters> _sharedCounters;
        readonly Lazy<StorageTracker> _storageTracker;

        /// <summary>
        /// The property has the same name as the diagnostics type it forwards to, so the type is
        /// reached through a global:: qualified name.
        /// </summary>
        static Serilog.ILogger IngestionLog { get { return global::Seq.Server.Features.Diagnostics.IngestionLog.Log; } }

        /// <summary>
        /// DateParseHandling.None keeps date-like strings as plain JSON strings instead of
        /// converting them to DateTime. The normalizers therefore see timestamps in their original
        /// text.
        /// </summary>
        readonly JsonSerializer _rawSerializer = JsonSerializer.Create(
            new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
            });

        public RawEventsController(
            Lazy<IEventStore> store,
            Lazy<SystemSettings> settings,
            Lazy<InputApiKeyCache> inputApiKeys,
            Lazy<SharedPerformanceCounters> sharedCounters,
            Lazy<StorageTracker> storageTracker)
        {
            _store = store;
            _settings = settings;
            _inputApiKeys = inputApiKeys;
            _sharedCounters = sharedCounters;
            _storageTracker = storageTracker;
        }

        /// <summary>
        /// Demand uses Permission.Public, so unauthenticated requests reach the method, and the API
        /// key rule is enforced inside it.
        /// </summary>
        [HttpPost]
        [Route("")]
        [RequestSizeLimit(1000L * 1000 * 1000)] // super high limit; actual value is dynamic, set in-code below
        [Demand(Permission.Public,
            Verify = "If the `RequireApiKeyForWritingEvents` setting is enabled, requests must be authenticated and have the `Ingest` permission.")]
        public Response Ingest()
        {
            // A request is rejected only when both conditions hold. With
            // RequireApiKeyForWritingEvents off, a caller without Ingest permission still proceeds
            // and is counted against the default key.
            if (!CurrentPrincipalHasPermission(Permission.Ingest) && _settings.Value.Current.RequireApiKeyForWritingEvents)
            {
                _sharedCounters.Value.UnauthorizedPayloads.Measure(1);
                IngestionLog.ForContext<EventsController>().Debug("Rejecting payload from {ClientHostIP} due to missing or invalid API key", HttpContext.Connection.RemoteIpAddress);
                return Forbidden("An API key is required for writing events.");
            }

            object temp;
            // If no InputApiKey was stored in the request items, temp stays null and the cast to
            // InputApiKey yields null, which selects the cache's default key.
            HttpContext.Items.TryGetValue(IngestionCountersItemKey, out temp);

            var ingestionContext = (InputApiKey)temp ?? _inputApiKeys.Value.GetDefault();
            // A null filter admits every event; see the check in the loop below.
            var filter = (FilterPlanPredicate)ingestionContext.Filter;

            // This check runs before the body is read, so a full disk rejects the request with 503
            // without parsing anything.
            if (_storageTracker.Value.IsExhausted)
            {
                IngestionLog.ForContext<EventsController>().Debug("Rejecting payload because storage is exhausted");
                return Error(HttpStatusCode.ServiceUnavailable,
                    "Free storage space on this server has dropped below the configured limit.");
            }

            // ContentLength is a nullable long. When the header is absent, the lifted > comparison
            // is false and this check is skipped, leaving only the per-event limits. A declared
            // 5,000,000 bytes against a limit of 1,000,000 returns 413.
            var maxContentLength = this.Request.Headers.ContentLength;
            var maxPermitted = _settings.Value.Current.RawPayloadMaximumContentLength;
            if (maxContentLength > maxPermitted)
            {
                _sharedCounters.Value.InvalidPayloads.Measure(1);
                IngestionLog.ForContext<EventsController>().Debug("Rejecting payload from {ClientHostIP} due to excessive size of {ContentLength} bytes",
                    HttpContext.Connection.RemoteIpAddress, this.Request.Headers.ContentLength);
                return Error(HttpStatusCode.RequestEntityTooLarge,
                    $"Maximum raw payload content length of {_settings.Value.Current.RawPayloadMaximumContentLength} bytes exceeded.");
            }
            
            StorageEventCreationData[] parsed;
            string errorMessage;
            // Any parse or normalization failure rejects the whole payload with 400, and nothing
            // is stored.
            if (!TryParseBody(ingestionContext.ApiKey, out parsed, out errorMessage))
            {
                // Message logged in inner operation
                return BadRequest(errorMessage);
            }

            // Kept events are packed at the front of this array, and influx counts them. With 5
            // parsed events of which 2 are filtered out, influx is 3, slots 0 to 2 are filled and
            // the last two stay null.
            var allEvents = new StorageEventCreationData[parsed.Length];

            var size = 0;
            var influx = 0;
            foreach (var evt in parsed)
            {
                // Each event is converted to a structured form only so the key's filter can
                // evaluate it.
                if (filter == null || filter.Includes(evt.ToEphemeralStructuredEvent()))
                {
                    allEvents[influx] = evt;
                    influx += 1;
                    // Size sums Document lengths of kept events only, so IngestedBytes reflects
                    // what is stored rather than the request size.
                    size += evt.Document.Length;
                }
            }

            var flushImmediately = !_settings.Value.Current.LazilyFlushEventWrites;
            try
            {
                // When every event is kept, the array is passed without copying. A partial keep
                // copies only the first influx slots so no null reaches the store. If all events
                // are filtered out, the store is not called. An empty batch (0 parsed) still
                // matches the first branch and calls Add with an empty array.
                if (influx == allEvents.Length)
                {
                    _store.Value.Add(allEvents, flushImmediately);
                }
                else if (influx > 0)
                {
                    _store.Value.Add(allEvents.Take(influx).ToArray(), flushImmediately);
                }
            }
            catch (Exception ex)
            {
                // A FlareCapacityException maps to 503 and anything else to 500. The exception
                // detail is logged only at Debug, and the client gets a generic message.
                var statusCode = ex is FlareCapacityException ? (int)HttpStatusCode.ServiceUnavailable : (int)HttpStatusCode.InternalServerError;
                IngestionLog.ForContext<EventsController>().Debug(ex, "Exception raised when writing to event storage");
                return Error((HttpStatusCode)statusCode, "An error occurred writing to event storage.");
            }
            
            // Counters run only after a successful write. Arrivals count every parsed event
            // including filtered ones, while Influx and IngestedBytes cover kept events only.
            _sharedCounters.Value.Arrivals.Measure(allEvents.Length);
            _sharedCounters.Value.Influx.Measure(influx);
            _sharedCounters.Value.IngestedBytes.Measure(size);
            ingestionContext.Influx.Measure(influx);
            ingestionContext.Arrivals.Measure(allEvents.Length);
            ingestionContext.IngestedBytes.Measure(size);
            
            // MinimumLevelAccepted is set only when the key defines a minimum level. The response
            // is 201 even if no event was kept.
            var result = new EventInputResultPart();
            if (ingestionContext.ApiKey.MinimumLevel != null)
                result.MinimumLevelAccepted = ingestionContext.ApiKey.MinimumLevel.Value;
            
            return Json(result).SetStatusCode(HttpStatusCode.Created);
        }

        /// <summary>
        /// The format is chosen in this order: the clef query flag, then a Content-Type starting
        /// with the CLEF media type, otherwise the raw JSON format. An absent Content-Type header
        /// casts to null and falls through to the raw format.
        /// </summary>
        bool TryParseBody(ApiKey apiKey, out StorageEventCreationData[] events, out string errorMessage)
        {
            if (DefaultedBoolQuery("clef"))
            {
                return TryParseClefBody(apiKey, out events, out errorMessage);
            }

            var contentType = (string)this.Request.Headers["Content-Type"];
            if (contentType != null && contentType.StartsWith("application/vnd.serilog.clef"))
            {
                return TryParseClefBody(apiKey, out events, out errorMessage);
            }

            return TryParseRawFormatBody(apiKey, out events, out errorMessage);
        }

        /// <summary>
        /// Reads the body line by line. Blank lines are skipped but still counted, so lineNo in
        /// errors matches the physical line. The first failing line aborts the parse, leaving
        /// events null.
        /// </summary>
        bool TryParseClefBody(ApiKey apiKey, out StorageEventCreationData[] events, out string errorMessage)
        {
            events = null;

            var allEvents = new List<StorageEventCreationData>();

            var reader = new StreamReader(this.Request.Body);
            var line = reader.ReadLine();
            var lineNo = 1;
            while (line != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // This check keeps the JSON.NET parsing overhead
                    // linear in event size.
                    if (line.Length > _settings.Value.Current.RawEventMaximumContentLength)
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure(1);

                        // Take is min(limit, 1024), so the log and error quote at most 1024
                        // characters. Because line.Length exceeds the limit and take never exceeds
                        // the limit, Substring stays in range. With a limit of 500, the first 500
                        // characters are quoted.
                        var take = (int)Math.Min(_settings.Value.Current.RawEventMaximumContentLength, 1024);
                        var docStart = line.Substring(0, take);
                        IngestionLog.ForContext<RawEventsController>().Debug("Rejecting CLEF payload from {ClientHostIP} due to oversized event; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                            HttpContext.Connection.RemoteIpAddress, take, line.Length, docStart);
                        errorMessage = $"The event on line {lineNo} exceeded the maximum event body size; first {take} chars: {docStart}.";
                        return false;
                    }

                    JObject item;
                    try
                    {
                        // Each line is parsed on its own as a JObject. A line holding anything
                        // other than one JSON object fails here.
                        item = _rawSerializer.Deserialize<JObject>(new JsonTextReader(new StringReader(line)));
                    }
                    catch (HttpListenerException ex)
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure(1);
                        IngestionLog.ForContext<RawEventsController>().Debug(ex, "HTTP connection from {ClientHostIP} was dropped during CLEF payload ingestion, item could not be parsed", HttpContext.Connection.RemoteIpAddress);
                        errorMessage = $"Invalid raw event JSON, item on line {lineNo} could not be parsed.";
                        return false;
                    }
                    catch (Exception ex)
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure(1);
                        IngestionLog.ForContext<RawEventsController>().Debug(ex, "Rejecting CLEF payload from {ClientHostIP} due to invalid JSON, item could not be parsed", HttpContext.Connection.RemoteIpAddress);
                        errorMessage = $"Invalid raw event JSON, item on line {lineNo} could not be parsed.";
                        return false;
                    }

                    StorageEventCreationData normalized;
                    string normalizationError;
                    // The normalizer receives the line number and the key. Its error text is
                    // returned to the client unchanged.
                    if (!StorageEventNormalizer.FromClefFormat(lineNo, item, apiKey, out normalized, out normalizationError))
                    {
                        _sharedCounters.Value.InvalidPayloads.Measure(1);
                        IngestionLog.ForContext<RawEventsController>().Debug("Rejecting CLEF payload from {ClientHostIP} due to invalid event JSON structure: {NormalizationError}",
                            HttpContext.Connection.RemoteIpAddress, normalizationError);
                        errorMessage = normalizationError;
                        return false;
                    }

                    allEvents.Add(normalized);
                }

                line = reader.ReadLine();
                // LineNo advances for every line read, including blank ones.
                ++lineNo;
            }

            // An empty body produces an empty array, which Ingest passes on as an empty batch.
            events = allEvents.ToArray();
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// The whole body is deserialized as one JSON object before any per-event check. A body of
        /// JSON null yields a null payload, which is rejected below as missing Events.
        /// </summary>
        bool TryParseRawFormatBody(ApiKey apiKey, out StorageEventCreationData[] events, out string errorMessage)
        {
            events = null;

            JObject payload;
            try
            {
                payload = _rawSerializer.Deserialize<JObject>(new JsonTextReader(new StreamReader(this.Request.Body)));
            }
            catch (HttpListenerException ex)
            {
                _sharedCounters.Value.InvalidPayloads.Measure(1);
                IngestionLog.ForContext<RawEventsController>().Debug(ex, "HTTP connection from {ClientHostIP} was dropped during ingestion, request body could not be parsed", HttpContext.Connection.RemoteIpAddress);
                errorMessage = "Invalid raw event JSON, body could not be parsed.";
                return false;
            }
            catch (Exception ex)
            {
                _sharedCounters.Value.InvalidPayloads.Measure(1);
                IngestionLog.ForContext<RawEventsController>().Debug(ex, "Rejecting payload from {ClientHostIP} due to invalid JSON, request body could not be parsed", HttpContext.Connection.RemoteIpAddress);
                errorMessage = "Invalid raw event JSON, body could not be parsed.";
                return false;
            }

            // Only the exact names "events" or "Events" are accepted because the lookup is
            // ordinal; "EVENTS" is rejected.
            if (payload == null || (!payload.TryGetValue("events", StringComparison.Ordinal, out var token) && !payload.TryGetValue("Events", StringComparison.Ordinal, out token)))
            {
                _sharedCounters.Value.InvalidPayloads.Measure(1);
                IngestionLog.ForContext<RawEventsController>().Debug("Rejecting payload from {ClientHostIP} due to invalid JSON structure", HttpContext.Connection.RemoteIpAddress);
                errorMessage = "Invalid raw event JSON, body must contain an 'Events' array.";
                return false;
            }

            // A present but non-array value, such as {"Events": {}}, is rejected here.
            var elements = token as JArray;
            if (elements == null)
            {
                _sharedCounters.Value.InvalidPayloads.Measure(1);
                IngestionLog.ForContext<RawEventsController>().Debug("Rejecting payload from {ClientHostIP} due to invalid Events property structure", HttpContext.Connection.RemoteIpAddress);
                errorMessage = "Invalid raw event JSON, the 'Events' property must be an array.";
                return false;
            }

            // Every element either fills its slot or aborts the method, so a successful result has
            // no null slots and its length equals the element count.
            var allEvents = new StorageEventCreationData[elements.Count];
            var i = 0;
            StorageEventCreationData normalized = default(StorageEventCreationData);
            string normalizationError = null;
            // Items are passed as dynamic, so the FromRawFormat call is bound at runtime by each
            // element's type.
            foreach (dynamic item in elements)
            {
                if (!StorageEventNormalizer.FromRawFormat(item, apiKey, out normalized, out normalizationError))
                {
                    _sharedCounters.Value.InvalidPayloads.Measure(1);
                    IngestionLog.ForContext<RawEventsController>().Debug("Rejecting payload from {ClientHostIP} due to invalid event JSON structure: {NormalizationError}", HttpContext.Connection.RemoteIpAddress, normalizationError);
                    errorMessage = normalizationError;
                    return false;
                }
                   
                // Unlike the CLEF path, the size check here applies to the normalized Document
                // after parsing, not to the raw text.
                if (normalized.Document.Length > _settings.Value.Current.RawEventMaximumContentLength)
                {
                    _sharedCounters.Value.InvalidPayloads.Measure(1);
                    var take = (int)Math.Min(_settings.Value.Current.RawEventMaximumContentLength, 1024);
                    // The document is decoded back to text so the log and error can quote its
                    // first take characters.
                    var docStart = MemoryEncoding.Serializer.Decode(normalized.Document).Substring(0, take);
                    IngestionLog.ForContext<RawEventsController>().Debug("Rejecting payload from {ClientHostIP} due to oversized event; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                        HttpContext.Connection.RemoteIpAddress, take, normalized.Document.Length, docStart);
                    errorMessage = $"An event exceeded the maximum event body size; first {take} chars: {docStart}.";
                    return false;
                }

                allEvents[i] = normalized;
                ++i;
            }

            events = allEvents;
            errorMessage = null;
            return true;
        }
    }
}
