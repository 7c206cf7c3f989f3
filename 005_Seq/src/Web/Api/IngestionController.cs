/*
 * Receives event payloads over HTTP in three shapes and writes the accepted events to the event
 * store: a JSON object holding an events array, newline-delimited CLEF JSON, and OTLP protobuf
 * logs, traces and metrics. Each public endpoint chooses a body parser and a response formatter
 * and passes them to DoIngest. DoIngest checks permission, free storage, content type and size,
 * buffers the body and may gunzip it, then calls the parser to turn it into flat events, each
 * paired with a storage schema. The parsed events are filtered by the input's rules and by the
 * metrics ingestion window, then stored in one AddAsync call. Server-wide and per-input counters
 * are updated along the way, and the chosen formatter turns each returned outcome into JSON or
 * protobuf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Metrics.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using Serilog.Core;
using Seq.Api.Model.Events;
using Seq.Api.Model.LogEvents;
using Seq.Config;
using Seq.Data.Security;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine;
using Seq.Engine.Events;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.DiskStorage;
using Seq.Features.Inputs;
using Seq.Features.OpenTelemetry;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Web.Security;
using Seq.InputOutput.Ingestion;

namespace Seq.Web.Api
{
    // ReSharper disable once CheckNamespace
    [Route("")]
    [SeqApiController(NoResourceGroup = true)]
    [EnableRateLimiting("Ingest")]
    internal class IngestionController : SeqAspNetCoreController
    {
        /// <summary>
        /// Destination of the single AddAsync call made for each accepted request.
        /// </summary>
        readonly IEventStore _store;
        /// <summary>
        /// Passed to InputApiKey.CanIngest, which decides event by event whether the input accepts
        /// it.
        /// </summary>
        readonly IDataStore _dataStore;
        /// <summary>
        /// Read through Current on every use, so limits and the API key requirement come from the
        /// settings current at that moment.
        /// </summary>
        readonly SystemSettings _settings;
        /// <summary>
        /// Supplies the default input when the request items hold none.
        /// </summary>
        readonly InputApiKeyCache _inputApiKeys;
        readonly FreeStorageSpaceTracker _freeStorageSpaceTracker;
        /// <summary>
        /// Gives the current time used for the metrics ingestion window and passed into every
        /// timestamp policy.
        /// </summary>
        readonly IClock _clock;
        /// <summary>
        /// Supplies the metrics ingestion window and is passed into timestamp policies.
        /// </summary>
        readonly SeqStorageConfig _storageConfig;

        /// <summary>
        /// Multiplier on RawEventMaximumContentLength that caps an event's flat encoding. For
        /// example, a 100000-byte event limit allows 200000 bytes after normalization. The CLEF
        /// parser checks encoded events against this expanded limit, while the raw-format parser
        /// also passes it to its encoder but checks the encoded event against the plain limit.
        /// </summary>
        const double FlatEventExpansionLimit = 2;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException, so the
        /// fields are never null.
        /// </summary>
        public IngestionController(
            IEventStore store,
            IDataStore dataStore,
            SystemSettings settings,
            InputApiKeyCache inputApiKeys,
            FreeStorageSpaceTracker freeStorageSpaceTracker,
            IClock clock,
            SeqStorageConfig storageConfig)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _inputApiKeys = inputApiKeys ?? throw new ArgumentNullException(nameof(inputApiKeys));
            _freeStorageSpaceTracker = freeStorageSpaceTracker ?? throw new ArgumentNullException(nameof(freeStorageSpaceTracker));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _storageConfig = storageConfig ?? throw new ArgumentNullException(nameof(storageConfig));
        }

        /// <summary>
        /// The framework's 1,000,000,000-byte request cap is separate from the
        /// RawPayloadMaximumContentLength setting, which DoIngest enforces.
        /// </summary>
        [HttpPost, Route("api/events/raw"), RequestSizeLimit(1_000_000_000L)]
        [Demand(Permission.Public, Verify = "If the `RequireApiKeyForWritingEvents` setting is enabled, requests must be authenticated and have the `Ingest` permission.")] // If `RequireApiKeyForWritingEvents` is enabled, requests are verified in-method.
        public Task<Response> IngestApiEventsRaw()
        {
            // TryParseBody picks CLEF or the events-array format for each request; there is no
            // required content type and no gzip decoding.
            return DoIngest(TryParseBody, FormatJsonResponse);
        }

        [HttpPost, Route("ingest/clef"), RequestSizeLimit(1_000_000_000L)]
        [Demand(Permission.Public, Verify = "If the `RequireApiKeyForWritingEvents` setting is enabled, requests must be authenticated and have the `Ingest` permission.")] // If `RequireApiKeyForWritingEvents` is enabled, requests are verified in-method.
        public Task<Response> IngestClef()
        {
            // This route always parses the body as newline-delimited CLEF, whatever its content
            // type.
            return DoIngest(TryParseClefBody, FormatJsonResponse);
        }

        [HttpPost, Route("ingest/otlp/v1/logs"), RequestSizeLimit(1_000_000_000L)]
        [Demand(Permission.Public, Verify = "If the `RequireApiKeyForWritingEvents` setting is enabled, requests must be authenticated and have the `Ingest` permission.")] // If `RequireApiKeyForWritingEvents` is enabled, requests are verified in-method.
        public Task<Response> IngestOtlpLogsV1()
        {
            // Each OTLP route differs only in the protobuf request type, which selects both the
            // parser and the mapping resolved from request services.
            return DoIngestOtlpProto<ExportLogsServiceRequest>();
        }

        [HttpPost, Route("ingest/otlp/v1/traces"), RequestSizeLimit(1_000_000_000L)]
        [Demand(Permission.Public, Verify = "If the `RequireApiKeyForWritingEvents` setting is enabled, requests must be authenticated and have the `Ingest` permission.")] // If `RequireApiKeyForWritingEvents` is enabled, requests are verified in-method.
        public Task<Response> IngestOtlpTracesV1()
        {
            return DoIngestOtlpProto<ExportTraceServiceRequest>();
        }

        [HttpPost, Route("ingest/otlp/v1/metrics"), RequestSizeLimit(1_000_000_000L)]
        [Demand(Permission.Public, Verify = "If the `RequireApiKeyForWritingEvents` setting is enabled, requests must be authenticated and have the `Ingest` permission.")] // If `RequireApiKeyForWritingEvents` is enabled, requests are verified in-method.
        public Task<Response> IngestOtlpMetricsV1()
        {
            return DoIngestOtlpProto<ExportMetricsServiceRequest>();
        }

        /// <summary>
        /// OTLP requests must declare exactly application/x-protobuf, may be gzip-encoded, and
        /// receive protobuf responses.
        /// </summary>
        Task<Response> DoIngestOtlpProto<TRequest>() where TRequest : IMessage<TRequest>
        {
            // https://opentelemetry.io/docs/specs/otlp/#otlphttp-response
            return DoIngest(
                TryParseOtlpProtoBody<TRequest>,
                FormatOtlpProtoResponse,
                "application/x-protobuf",
                decodeGzip: true);
        }

        /// <summary>
        /// Runs the checks cheapest first: permission, free storage, content type and declared
        /// length are all checked before any body bytes are read. Then it buffers, optionally
        /// decodes and parses the body, filters the events, stores them and records metrics. Any
        /// check that fails returns through formatResponse, except body read failures, which are
        /// logged and rethrown.
        /// </summary>
        async Task<Response> DoIngest(
            BodyParser parseBody,
            ResponseFormatter formatResponse,
            string? requiredContentType = null,
            bool decodeGzip = false)
        {
            // Callers lacking Ingest fall into three cases. If an API key is required, the public
            // principal gets 401 and an authenticated principal gets 403. If no key is required,
            // an authenticated principal is demoted to public, and the public principal simply
            // continues.
            if (!CurrentPrincipalHasPermission(Permission.Ingest))
            {
                // True when the caller is already the default public principal, meaning no usable
                // API key came with the request.
                var publicDemotion = CurrentPrincipal is DefaultPublicPrincipal;
                if (_settings.Current.RequireApiKeyForWritingEvents)
                {
                    // Counted once for both the 401 and the 403 rejection.
                    ServerMetrics.UnauthorizedPayloads.Increment();

                    if (publicDemotion)
                    {
                        IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                            "Rejecting payload from {ClientHostIP} due to missing or invalid API key",
                            HttpContext.Connection.RemoteIpAddress);

                        return formatResponse(null,
                            "A valid API key is required for writing events.",
                            HttpStatusCode.Unauthorized);
                    }

                    IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                        "Rejecting payload from {ClientHostIP} due to insufficient permission",
                        HttpContext.Connection.RemoteIpAddress);

                    return formatResponse(null, "No access has been granted.", HttpStatusCode.Forbidden);
                }

                if (!publicDemotion)
                {
                    IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                        "Accepting payload from {ClientHostIP} anonymously due to insufficient permission",
                        HttpContext.Connection.RemoteIpAddress);

                    // From here on the request runs as the public principal instead of the
                    // authenticated one.
                    HttpContext.DemoteToPublicPrincipal();
                }
            }

            // An input stored in the request items under this key takes precedence. Otherwise the
            // default input is used, so inputApiKey is non-null from here on.
            HttpContext.Items.TryGetValue("Seq-Ingestion-Counters", out var o);
            var inputApiKey = (InputApiKey?) o;
            // ReSharper disable once ConstantConditionalAccessQualifier
            inputApiKey ??= _inputApiKeys.GetDefault(LazyDocumentSession);

            // Rejected with 503 before the body is read, so nothing is buffered while storage is
            // exhausted.
            if (_freeStorageSpaceTracker.Read().IsFreeSpaceExhausted)
            {
                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                    "Rejecting payload because storage is exhausted");

                return formatResponse(null,
                    "Free storage space on this server has dropped below the configured limit.", HttpStatusCode.ServiceUnavailable);
            }

            // This is an exact string comparison, so a header carrying parameters, such as a
            // charset suffix, does not match and the request gets 400.
            if (requiredContentType is not null && Request.ContentType != requiredContentType)
            {
                return RejectInvalid(formatResponse, inputApiKey, HttpStatusCode.BadRequest,
                    "Unsupported content type.", null,
                    "Rejecting payload from {ClientHostIP} due to unsupported content type",
                    HttpContext.Connection.RemoteIpAddress);
            }

            var encodedMaximumContentLength = _settings.Current.RawPayloadMaximumContentLength;
            // If Content-Length is absent, for example with chunked transfer, the lifted
            // comparison is false. In that case the limit is enforced while the body is buffered.
            if ((ulong?)Request.ContentLength > encodedMaximumContentLength)
            {
                return RejectOversized(formatResponse, inputApiKey, encodedMaximumContentLength);
            }

            Stream body;
            try
            {
                // The ulong setting is clamped to long.MaxValue so the cast cannot overflow. The
                // same limit is enforced while the body streams in.
                body = await ReadBufferedBodyAsync(
                    (long)Math.Min(
                        encodedMaximumContentLength,
                        long.MaxValue));
            }
            catch (Microsoft.AspNetCore.Http.BadHttpRequestException ex) when (ex.StatusCode == 413)
            {
                // A 413 raised while buffering means the body grew past the limit, so it gets the
                // same oversized response as an oversized declared length.
                return RejectOversized(formatResponse, inputApiKey, encodedMaximumContentLength);
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                // Read failures are logged and then rethrown, so no formatted response is produced
                // for them.
                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal)
                    .Debug(ex,
                        "Failed to read the request body from {ClientHostIP}",
                        HttpContext.Connection.RemoteIpAddress);
                throw;
            }

            // Decoding runs only on OTLP routes, and only when the Content-Encoding header is
            // exactly gzip. Other encodings pass through to the parser unchanged.
            if (decodeGzip && Request.Headers.ContentEncoding == "gzip")
            {
                try
                {
                    // The same byte limit applies to the decoded output. The encoded buffer is
                    // disposed only after decoding succeeds, and then replaced by the decoded one.
                    if (!TryDecodeGzip(body, encodedMaximumContentLength, out var decodedBody))
                        return RejectOversized(formatResponse, inputApiKey, encodedMaximumContentLength);
                    await body.DisposeAsync();
                    body = decodedBody;
                }
               catch (InvalidDataException ex)
               {
                   // Corrupt gzip data surfaces as InvalidDataException from GZipStream and
                   // becomes a 400.
                   return RejectInvalid(formatResponse, inputApiKey, HttpStatusCode.BadRequest,
                        "Request body could not be decoded.", ex,
                        "Rejecting payload from {ClientHostIP} due to invalid gzip content encoding",
                        HttpContext.Connection.RemoteIpAddress);
               }
            }

            // Each parser failure branch already counts the invalid payload and logs it, so the
            // failure is formatted directly rather than through RejectInvalid. A single bad event
            // rejects the whole payload and nothing is stored.
            if (!parseBody(body, inputApiKey, out var parsedEvents, out var parseFailureMessage))
            {
                return formatResponse(null, parseFailureMessage, HttpStatusCode.BadRequest);
            }
            // Kept events are packed from the front, and filtered counts how many slots are used.
            var parsedPartition = new (FlatEvent flat, StorageSchema schema)[parsedEvents.Length];

            var filtered = 0;
            // arrived counts every parsed event, late counts Series samples older than the window,
            // and filteredSize sums the flat value lengths of the kept events.
            long arrived = 0, filteredSize = 0, late = 0;

            // For example, with a clock at 12:00 and a one-hour window, the window starts at
            // 11:00, and a Series sample stamped 10:30 is dropped as late.
            var ingestionWindowStart = _clock.UtcNow.Subtract(_storageConfig.GetMetricsIngestionWindow());

            foreach (var (flat, schema) in parsedEvents)
            {
                arrived++;
                // Events the input refuses count as arrived but are neither late nor ingested, and
                // they are dropped without an error.
                if (inputApiKey.CanIngest(_dataStore, flat))
                {
                    // Only the Series schema is subject to the window, and only events the input
                    // accepted can be counted late.
                    if (schema == StorageSchema.Series &&
                        flat.Key.AsTimestamp() < ingestionWindowStart)
                    {
                        late++;
                        continue;
                    }
                    parsedPartition[filtered++] = (flat, schema);
                    filteredSize += flat.Value.Length;
                }
            }

            // Arrival and late metrics are recorded before storage is attempted, so they count
            // even if the write fails.
            ServerMetrics.ArrivedEvents.Add(arrived);
            ServerMetrics.LateSamples.Add(late);
            inputApiKey.ArrivedEvents.Measure(arrived);
            inputApiKey.LateSamples.Measure(late);

            try
            {
                // When every event is filtered out, nothing is written, yet the response is still
                // a success.
                if (filtered != 0)
                {
                    // The array is reused when every event was kept. Otherwise a trimmed copy is
                    // made; for example, 7 kept out of 10 gives Take(7).
                    var ingest = filtered == parsedPartition.Length
                        ? parsedPartition
                        : parsedPartition.Take(filtered).ToArray();

                    await ServerMetrics.IngestionDuration.TimeAsync(
                        new ServerMetrics.IngestionAttributes("http", null),
                        async () => await _store.AddAsync(ingest));
                }
            }
            catch (Exception ex)
            {
                // An exhausted-storage error from the storage layer maps to 503, and anything else
                // maps to 500. In both cases the ingested metrics below are skipped.
                var statusCode = ex is Flare.Ffi.Result.ExhaustedErrorException
                    ? HttpStatusCode.ServiceUnavailable
                    : HttpStatusCode.InternalServerError;

                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal)
                    .Debug(ex, "Exception raised when writing to event storage");

                return formatResponse(null, "An error occurred writing to event storage.", statusCode);
            }

            // These are recorded only after a successful write, or when there was nothing to
            // write.
            ServerMetrics.IngestedEvents.Add(filtered);
            ServerMetrics.IngestedData.Add(filteredSize);
            inputApiKey.IngestedEvents.Measure(filtered);
            inputApiKey.IngestedBytes.Measure(filteredSize);

            var result = new EventInputResultPart();

            // The input's minimum level is returned so the client learns which events this input
            // accepts.
            if (inputApiKey.InputSettings.MinimumLevel != null)
                result.MinimumLevelAccepted = (LogEventLevel)inputApiKey.InputSettings.MinimumLevel.Value;

            // The JSON formatter returns 201, and the OTLP formatter turns it into 200.
            return formatResponse(result, null, HttpStatusCode.Created);
        }

        /// <summary>
        /// Shared rejection path. It increments both the per-input and the server-wide invalid
        /// counters, logs the template with its values at Debug level, and formats the
        /// client-facing message. The attribute lets template analyzers check the arguments against
        /// ingestionLogMessageTemplate.
        /// </summary>
        [MessageTemplateFormatMethod("ingestionLogMessageTemplate")]
        Response RejectInvalid(ResponseFormatter formatResponse, InputApiKey inputApiKey,
            HttpStatusCode responseStatusCode, string responseErrorMessage,
            Exception? ingestionLogException,
            string ingestionLogMessageTemplate, params object?[] ingestionLogPropertyValues)
        {
            inputApiKey.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();

            IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal)
                .Debug(ingestionLogException, ingestionLogMessageTemplate, ingestionLogPropertyValues);

            return formatResponse(null, responseErrorMessage, responseStatusCode);
        }

        /// <summary>
        /// Produces a 413 whose message states the configured limit, for example "Maximum raw
        /// payload content length of 1048576 bytes exceeded."
        /// </summary>
        Response RejectOversized(ResponseFormatter formatResponse, InputApiKey inputApiKey, ulong maximumLength)
        {
            return RejectInvalid(formatResponse, inputApiKey, HttpStatusCode.RequestEntityTooLarge,
                $"Maximum raw payload content length of {maximumLength} bytes exceeded.", null,
                "Rejecting payload from {ClientHostIP} due to excessive size, over the limit of {MaximumLength} bytes",
                HttpContext.Connection.RemoteIpAddress, maximumLength);
        }

        /// <summary>
        /// These exception types are treated as failures to receive the body. Any other exception
        /// from buffering propagates without being logged here.
        /// </summary>
        static bool IsReadFailure(Exception ex) => ex
            is Microsoft.AspNetCore.Http.BadHttpRequestException
            or OperationCanceledException
            or HttpListenerException
            or IOException;

        /// <summary>
        /// Decompresses into a new buffered body by writing spans straight into its writer.
        /// leaveOpen keeps the encoded stream for the caller to dispose. The finally block
        /// completes the writer on every path, so readers of the decoded body see its end.
        /// </summary>
        bool TryDecodeGzip(Stream encoded, ulong maximumLength, [NotNullWhen(true)] out Stream? decoded)
        {
            decoded = CreateBufferedBody(out var writer);

            try
            {
                using (var gzip = new GZipStream(encoded, CompressionMode.Decompress, leaveOpen: true))
                {
                    // The decoded size can vastly exceed the encoded size, so enforce the
                    // limit against the decoded output to prevent a gzip bomb from
                    // exhausting memory.
                    ulong total = 0;
                    int read;
                    while ((read = gzip.Read(writer.GetSpan())) != 0)
                    {
                        // The running total is compared before Advance, so the chunk that crosses
                        // the limit is never committed. For example, with a 1000-byte limit, reads
                        // of 600 and then 500 give 1100 and return false.
                        total += (ulong)read;
                        if (total > maximumLength)
                            return false;
                        writer.Advance(read);
                    }

                    return true;
                }
            }
            finally
            {
                writer.Complete();
            }
        }

        /// <summary>
        /// The clef query flag is checked first, then the content type, and anything else is parsed
        /// as the events-array format.
        /// </summary>
        bool TryParseBody(Stream body, Input input,
            [NotNullWhen(true)] out (FlatEvent flat, StorageSchema schema)[]? events,
            [NotNullWhen(false)] out string? errorMessage)
        {
            var clef = DefaultedBoolQuery("clef");
            if (clef)
            {
                return TryParseClefBody(body, input,  out events, out errorMessage);
            }

            string? type = Request.Headers[HeaderNames.ContentType];
            // An ordinal prefix match, so a CLEF content type followed by parameters still selects
            // the CLEF parser.
            if (type != null && type.StartsWith("application/vnd.serilog.clef", StringComparison.Ordinal))
            {
                return TryParseClefBody(body, input,  out events, out errorMessage);
            }

            return TryParseRawFormatBody(body, input,  out events, out errorMessage);
        }

        /// <summary>
        /// Reads the body one line at a time, and each non-blank line is one event. Each event
        /// passes four checks in turn: UTF-8 size, JSON parsing, encoding under the expansion
        /// limit, and the encoded length. The first failure stops parsing and rejects the payload
        /// with a message naming the line.
        /// </summary>
        bool TryParseClefBody(Stream body, Input input,
            [NotNullWhen(true)] out (FlatEvent flat, StorageSchema schema)[]? events,
            [NotNullWhen(false)] out string? errorMessage)
        {
            events = null;

            var timestampPolicy = input.CreateTimestampPolicy(_clock, _storageConfig,
                IngestionLog.Log, CurrentPrincipal);
            var partition = new List<(FlatEvent flat, StorageSchema schema)>();

            var reader = new StreamReader(body);

            var line = reader.ReadLine();
            // Numbering starts at 1 and advances on blank lines too, so error messages match the
            // line positions in the sent body.
            var lineNumber = 1;
            while (line != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // The limit is in UTF-8 bytes, not characters; for example, a 10-character
                    // line containing two accented letters counts 12 bytes.
                    var lineByteCount = System.Text.Encoding.UTF8.GetByteCount(line);
                    if ((ulong)lineByteCount > _settings.Current.RawEventMaximumContentLength)
                    {
                        input.InvalidPayloads.Increment();
                        ServerMetrics.InvalidPayloads.Increment();

                        // At most 1024 characters of the line are logged and echoed back in the
                        // error message.
                        var linePrefixToLog = CapturePrefix(line);

                        IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                            "Rejecting CLEF payload from {ClientHostIP} due to oversized event; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                            HttpContext.Connection.RemoteIpAddress, linePrefixToLog.Length, lineByteCount,
                            linePrefixToLog);

                        errorMessage =
                            $"The event on line {lineNumber} exceeded the maximum event body size; first {linePrefixToLog.Length} chars: {linePrefixToLog}.";

                        return false;
                    }

                    JToken evt;
                    try
                    {
                        // A line holding the literal null throws here so it shares the
                        // parse-failure branch below.
                        evt = IngestionSerializer.Deserialize(new StringReader(line)) ??
                              throw new BadRequestException("The event is the JSON literal `null`.",
                                  HttpStatusCode.BadRequest);
                    }
                    catch (Exception ex)
                    {
                        input.InvalidPayloads.Increment();
                        ServerMetrics.InvalidPayloads.Increment();

                        var linePrefixToLog = CapturePrefix(line);

                        IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(ex,
                            "Rejecting CLEF payload from {ClientHostIP} due to invalid JSON, item could not be parsed; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                            HttpContext.Connection.RemoteIpAddress, linePrefixToLog.Length, lineByteCount,
                            linePrefixToLog);

                        errorMessage = $"Invalid raw event JSON, item on line {lineNumber} could not be parsed.";

                        return false;
                    }

                    // Recomputed for each line from the current settings; it is both passed to the
                    // encoder and checked again afterwards.
                    var maximumNormalizationLength = (long)(_settings.Current.RawEventMaximumContentLength *
                                                            FlatEventExpansionLimit);
                    // Gets the line number, the input's applied properties and the timestamp
                    // policy, and yields the flat event with its schema or a normalization error
                    // message.
                    if (!IngestEncoder.FromClefFormat(lineNumber, evt,
                            input.InputSettings.AppliedProperties,
                            timestampPolicy,
                            maximumNormalizationLength,
                            out var result, out var normalizationError))
                    {
                        input.InvalidPayloads.Increment();
                        ServerMetrics.InvalidPayloads.Increment();

                        var linePrefixToLog = CapturePrefix(line);

                        IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                            "Rejecting CLEF payload from {ClientHostIP} due to invalid event JSON structure: {NormalizationError}; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                            HttpContext.Connection.RemoteIpAddress, normalizationError, linePrefixToLog.Length, lineByteCount,
                            linePrefixToLog);

                        errorMessage = normalizationError;

                        return false;
                    }

                    var (flat, schema) = result.Value;

                    // The encoded event is checked against the expanded limit, so a line within
                    // the byte limit can still be rejected if template expansion makes it too
                    // large.
                    if (flat.Value.Length > maximumNormalizationLength)
                    {
                        input.InvalidPayloads.Increment();
                        ServerMetrics.InvalidPayloads.Increment();

                        var linePrefixToLog = CapturePrefix(line);

                        IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                            "Rejecting CLEF payload from {ClientHostIP} due to excessive message template expansion; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                            HttpContext.Connection.RemoteIpAddress, linePrefixToLog.Length, lineByteCount,
                            linePrefixToLog);

                        errorMessage = $"Expanded representation of event on line {lineNumber} exceeds the maximum allowed size.";

                        return false;
                    }

                    partition.Add((flat, schema));
                }

                line = reader.ReadLine();
                lineNumber += 1;
            }

            events = partition.ToArray();
            errorMessage = null;

            return true;
        }

        /// <summary>
        /// Parses the whole body as one JSON document that must be an object. Its events come from
        /// an "events" property, or "Events" if that is absent; the names are matched
        /// case-sensitively. Each item must be non-null, must encode successfully, and must fit
        /// RawEventMaximumContentLength once encoded.
        /// </summary>
        bool TryParseRawFormatBody(Stream body, Input input,
            [NotNullWhen(true)] out (FlatEvent flat, StorageSchema schema)[]? events,
            [NotNullWhen(false)] out string? errorMessage)
        {
            events = null;

            JToken payload;
            try
            {
                // A body that deserializes to null fails the JObject test below and is rejected as
                // invalid structure.
                payload = IngestionSerializer.Deserialize(new StreamReader(body))!;
            }
            catch (Exception ex)
            {
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();

                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(ex,
                    "Rejecting payload from {ClientHostIP} due to invalid JSON, request body could not be parsed",
                    HttpContext.Connection.RemoteIpAddress);

                errorMessage = $"Invalid raw event JSON, body could not be parsed.";

                return false;
            }

            // The lowercase name is tried first, so when both names are present "events" wins.
            if (payload is not JObject obj || (!obj.TryGetValue("events", StringComparison.Ordinal, out var eventsProperty)
                                               && !obj.TryGetValue("Events", StringComparison.Ordinal, out eventsProperty)))
            {
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();

                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                    "Rejecting payload from {ClientHostIP} due to invalid JSON structure",
                    HttpContext.Connection.RemoteIpAddress);

                errorMessage = "Invalid raw event JSON, body must contain an 'Events' array.";

                return false;
            }

            if (eventsProperty is not JArray array)
            {
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();

                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                    "Rejecting payload from {ClientHostIP} due to invalid Events property structure",
                    HttpContext.Connection.RemoteIpAddress);

                errorMessage = "Invalid raw event JSON, the 'Events' property must be an array.";

                return false;
            }

            var timestampPolicy = input.CreateTimestampPolicy(_clock, _storageConfig, IngestionLog.Log,
                CurrentPrincipal);
            // Preallocated to the array's length. Every item either fills the next slot or aborts
            // the parse, so on success the array is completely filled.
            var partition = new (FlatEvent flat, StorageSchema schema)[array.Count];
            var i = 0;

            foreach (var evt in array)
            {
                // JSON null items appear as tokens of type Null, not as C# nulls, hence the Type
                // check.
                if (evt != null && evt.Type == JTokenType.Null)
                {
                    input.InvalidPayloads.Increment();
                    ServerMetrics.InvalidPayloads.Increment();

                    IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                        "Rejecting payload from {ClientHostIP} due to null entry in `Events` array",
                        HttpContext.Connection.RemoteIpAddress);

                    errorMessage = "Items in the `Events` array  cannot be null.";

                    return false;
                }

                // Passed to the encoder as the expanded limit, while the check after encoding uses
                // the unmultiplied limit.
                var maximumNormalizationLength = (long)(_settings.Current.RawEventMaximumContentLength *
                                                        FlatEventExpansionLimit);
                if (!IngestEncoder.FromRawFormat(evt,
                    input.InputSettings.AppliedProperties, timestampPolicy,
                    maximumNormalizationLength,
                    out var result, out var normalizationError))
                {
                    input.InvalidPayloads.Increment();
                    ServerMetrics.InvalidPayloads.Increment();

                    // The token is re-serialized to text to obtain the logged prefix.
                    var evtPrefixToLog = CapturePrefix(evt);

                    IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                        "Rejecting payload from {ClientHostIP} due to invalid event JSON structure: {NormalizationError}; first {StartToLog} chars: {DocumentStart:l}",
                        HttpContext.Connection.RemoteIpAddress, normalizationError, evtPrefixToLog.Length,
                        evtPrefixToLog);

                    errorMessage = normalizationError;

                    return false;
                }

                var (flat, schema) = result.Value;
                // The encoded length is compared with RawEventMaximumContentLength itself, not the
                // expanded limit.
                if (flat.Value.Length > (long)_settings.Current.RawEventMaximumContentLength)
                {
                    input.InvalidPayloads.Increment();
                    ServerMetrics.InvalidPayloads.Increment();

                    var evtPrefixToLog = CapturePrefix(evt);

                    IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                        "Rejecting payload from {ClientHostIP} due to oversized event; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
                        HttpContext.Connection.RemoteIpAddress, evtPrefixToLog.Length, flat.Value.Length,
                        evtPrefixToLog);

                    errorMessage = $"An event exceeded the maximum event body size; first {evtPrefixToLog.Length} chars: {evtPrefixToLog}.";

                    return false;
                }

                partition[i] = (flat, schema);
                i += 1;
            }

            events = partition;
            errorMessage = null;

            return true;
        }

        /// <summary>
        /// Resolves a protobuf parser for TRequest from request services, ignores unknown fields,
        /// and then hands the message to the matching OpenTelemetry mapping, which produces flat
        /// events under the per-event size limit and the timestamp policy.
        /// </summary>
        bool TryParseOtlpProtoBody<TRequest>(Stream body, Input input,
            [NotNullWhen(true)] out (FlatEvent flat, StorageSchema schema)[]? events,
            [NotNullWhen(false)] out string? errorMessage)
            where TRequest : IMessage<TRequest>
        {
            var parser = HttpContext.RequestServices.GetRequiredService<MessageParser<TRequest>>();
            TRequest request;
            try
            {
                request = parser.WithDiscardUnknownFields(true).ParseFrom(body);
            }
            catch (Exception ex)
            {
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();

                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(ex,
                    "Rejecting payload from {ClientHostIP}, request body could not be parsed",
                    HttpContext.Connection.RemoteIpAddress);

                // Protocol buffer format errors get a specific message, and other failures, such
                // as stream errors, get a generic one.
                errorMessage = ex is InvalidProtocolBufferException
                    ? "Invalid protocol buffer, body could not be parsed."
                    : "Request body could not be parsed.";

                events = null;
                return false;
            }

            var mapping = HttpContext.RequestServices.GetRequiredService<IOpenTelemetryServiceRequestMapping<TRequest>>();
            var timestampPolicy = input.CreateTimestampPolicy(_clock, _storageConfig,
                IngestionLog.Log, CurrentPrincipal);

            // The mapping sets events and errorMessage itself, so this method only counts and logs
            // its failures.
            if (!mapping.ReadFromServiceRequest(request, _settings.Current.RawEventMaximumContentLength, timestampPolicy,
                    input.InputSettings.AppliedProperties,
                    out events, out errorMessage))
            {
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();

                IngestionLog.ForEndpoint<IngestionController>(CurrentPrincipal).Debug(
                    "Rejecting payload from {ClientHostIP}: {ErrorMessage}",
                    HttpContext.Connection.RemoteIpAddress,
                    errorMessage);

                return false;
            }

            return true;
        }

        /// <summary>
        /// A success result is serialized as JSON with the given status; otherwise an error
        /// response carries the message.
        /// </summary>
        static Response FormatJsonResponse(EventInputResultPart? successResult,
            string? errorMessage, HttpStatusCode statusCode)
        {
            if (successResult != null)
            {
                return Json(successResult).SetStatusCode(statusCode);
            }
            return Error(statusCode, errorMessage);
        }

        /// <summary>
        /// Success returns a serialized empty export response. Failures return a google.rpc.Status
        /// carrying the message, with the HTTP status left unchanged.
        /// </summary>
        static Response FormatOtlpProtoResponse(EventInputResultPart? successResult,
            string? errorMessage, HttpStatusCode statusCode)
        {
            // use 200, not 201, per the spec
            if (statusCode == HttpStatusCode.Created)
            {
                statusCode = HttpStatusCode.OK;
            }

            if (successResult != null)
            {
                return new BinaryContentResponse("application/x-protobuf", EmptyExportLogsServiceResponse)
                    .SetStatusCode(statusCode);
            }

            var errorResponse = new Google.Rpc.Status
            {
                Message = errorMessage,
            };

            return new BinaryContentResponse("application/x-protobuf", errorResponse.ToByteArray())
                .SetStatusCode(statusCode);
        }

        /// <summary>
        /// Serialized once when the type is initialized and reused for every successful OTLP
        /// response.
        /// </summary>
        static readonly byte[] EmptyExportLogsServiceResponse = new ExportLogsServiceResponse().ToByteArray();

        /// <summary>
        /// Caps logged and echoed content at 1024 characters; for example, a 5000-character line
        /// yields its first 1024 characters, and a 40-character line is returned whole.
        /// </summary>
        static string CapturePrefix(string line)
        {
            const int prefixLength = 1024;

            var startToLog = Math.Min(line.Length, prefixLength);

            return line.Substring(0, startToLog);
        }

        static string CapturePrefix(JToken evt)
        {
            // JToken.ToString produces indented JSON, so the prefix is taken from the formatted
            // text, not from the original bytes.
            return CapturePrefix(evt.ToString());
        }

        /// <summary>
        /// Contract shared by all parsers: they return true with a non-null events array, or false
        /// with a non-null error message.
        /// </summary>
        delegate bool BodyParser(Stream body, Input input,
            [NotNullWhen(true)] out (FlatEvent flat, StorageSchema schema)[]? events,
            [NotNullWhen(false)] out string? errorMessage);

        /// <summary>
        /// Success paths pass a result and a null message, while rejection paths pass a null result
        /// and a message, and the formatter branches on which one is set.
        /// </summary>
        delegate Response ResponseFormatter(EventInputResultPart? successResult,
            string? errorMessage, HttpStatusCode statusCode);
    }
}
