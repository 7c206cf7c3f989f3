/*
 * Handles one OpenTelemetry export request arriving over gRPC, generic over the request type so
 * the logs, metrics and trace services share it. It checks ingest permission and finds the input's
 * settings, from the request items or the default input. It refuses when free storage is
 * exhausted, converts the request to flat events through the type-specific mapping, drops the
 * events the input filters out, writes the rest and records metrics. Each failure is thrown as an
 * RpcException carrying a gRPC status.
 */
using System.Linq;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Seq.Config;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Flat;
using Seq.Engine.Time;
using Seq.InputOutput.Ingestion;
using Seq.Metastore;
using Seq.Server.Features.DiskStorage;
using Seq.Server.Features.Inputs;
using Seq.Server.Features.OpenTelemetry;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Web.Api;

namespace Seq.Server.Web.Grpc;

class OpenTelemetryGrpcHandler<TRequest>
{
    static global::Serilog.ILogger IngestionLog => global::Seq.Diagnostics.Ingestion.IngestionLog.Log;

    readonly IEventStore _store;
    readonly IDataStore _dataStore;
    readonly SystemSettings _settings;
    readonly InputApiKeyCache _inputApiKeys;
    readonly FreeStorageSpaceTracker _freeStorageSpaceTracker;
    /// <summary>
    /// Handed to GetDefault as a Lazy, so it is not created here.
    /// </summary>
    readonly Lazy<DocumentSession> _lazyDocumentSession;
    readonly PrincipalSecurityStore _permissionsCache;
    readonly SeqStorageConfig _storageConfig;
    readonly IClock _clock;
    readonly IOpenTelemetryServiceRequestMapping<TRequest> _requestMapping;

    public OpenTelemetryGrpcHandler(IEventStore store, IDataStore dataStore, SystemSettings settings,
        InputApiKeyCache inputApiKeys, FreeStorageSpaceTracker freeStorageSpaceTracker, Lazy<DocumentSession> lazyDocumentSession, PrincipalSecurityStore permissionsCache, SeqStorageConfig storageConfig, IClock clock, IOpenTelemetryServiceRequestMapping<TRequest> requestMapping)
    {
        _store = store;
        _dataStore = dataStore;
        _settings = settings;
        _inputApiKeys = inputApiKeys;
        _freeStorageSpaceTracker = freeStorageSpaceTracker;
        _lazyDocumentSession = lazyDocumentSession;
        _permissionsCache = permissionsCache;
        _storageConfig = storageConfig;
        _clock = clock;
        _requestMapping = requestMapping;
    }

    public void Export(TRequest request, ServerCallContext context)
    {
        var httpContext = context.GetHttpContext();

        // Authentication and HTTPS requirement, rate limiting, CORS, etc. are handled
        // by configuration, and the ASPNET request pipeline. All we need to do here is check
        // we can write events at all...

        var principal = httpContext.GetCurrentPrincipal();
        // Rejection needs both conditions. A caller without ingest permission is still accepted
        // when the setting does not require an API key for writing events.
        if (_permissionsCache.HasPermission(principal, global::Seq.Data.Security.Permission.Ingest) == false && _settings.Current.RequireApiKeyForWritingEvents)
        {
            ServerMetrics.UnauthorizedPayloads.Increment();
            // A default public principal means no valid key was presented, so the error is
            // Unauthenticated. Any other principal was identified but lacks permission, so it gets
            // PermissionDenied.
            if (principal is DefaultPublicPrincipal)
            {
                IngestionLog.ForContext<EventsController>().Debug("Rejecting payload from {ClientHostIP} due to missing or invalid API key", httpContext.Connection.RemoteIpAddress);

                throw new RpcException(new Status(StatusCode.Unauthenticated, "A valid API key is required for writing events."));
            }

            IngestionLog.ForContext<EventsController>().Debug("Rejecting payload from {ClientHostIP} due to insufficient permission", httpContext.Connection.RemoteIpAddress);

            throw new RpcException(new Status(StatusCode.PermissionDenied, "No access has been granted."));
        }

        // When nothing is stored under this key, raw is null and the default input is used
        // instead.
        httpContext.Items.TryGetValue("Seq-Ingestion-Counters", out var raw);
        var input = (InputApiKey?) raw ?? _inputApiKeys.GetDefault(_lazyDocumentSession);

        // This runs after the permission check, so unauthorized callers get an auth error even
        // when storage is full.
        if (_freeStorageSpaceTracker.Read().IsFreeSpaceExhausted)
        {
            IngestionLog.ForContext<EventsController>().Debug("Rejecting payload because storage is exhausted");

            throw new RpcException(new Status(StatusCode.ResourceExhausted, "Free storage space on this server has dropped below the configured limit."));
        }
        
        var policy = input.CreateTimestampPolicy(_clock, _storageConfig, IngestionLog);
        // The mapping applies the maximum raw event length, the timestamp policy and the input's
        // applied properties. On false, the error text is counted against both the input and the
        // server, then returned as InvalidArgument.
        if (!_requestMapping.ReadFromServiceRequest(request, _settings.Current.RawEventMaximumContentLength, policy, input.InputSettings.AppliedProperties, out var eventsArray, out var errorPayload))
        {
            input.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();
            IngestionLog.ForContext<IngestionController>().Debug("Rejecting OpenTelemetry payload from {ClientHostIP}: {Reason}", httpContext.Connection.RemoteIpAddress, errorPayload);

            throw new RpcException(new Status(StatusCode.InvalidArgument, errorPayload));
        }

        // Kept events are packed at the front, and i counts them. With 5 events and 3 kept, i is 3
        // and Take copies the first 3. With all 5 kept, the array is stored without a copy. With
        // none kept, the store is not called.
        var unsuppressedEvents = new FlatEvent[eventsArray.Length];
        long ingressBytes = 0, i = 0;
        foreach (var evt in eventsArray)
        {
            if (input.CanIngest(_dataStore, evt))
            {
                unsuppressedEvents[i] = evt;
                i += 1;
                ingressBytes += evt.Value.Length;
            }
        }
        
        try
        {
            if (i == unsuppressedEvents.Length)
                _store.Add(unsuppressedEvents);
            else if (i != 0)
                _store.Add(unsuppressedEvents.Take((int)i).ToArray());
        }
        catch (Exception ex)
        {
            // Only the exhausted-storage error maps to ResourceExhausted. Everything else maps to
            // Internal, and the client sees a generic message while the details are logged.
            var status = ex is Flare.Ffi.Result.ExhaustedErrorException ? StatusCode.ResourceExhausted : StatusCode.Internal;

            IngestionLog.ForContext<EventsController>().Debug(ex, "Exception raised when writing to event storage");
            throw new RpcException(new Status(status, "An error occurred writing to event storage."));
        }

        // Metrics are recorded only after a successful write. Arrived counts every mapped event,
        // while ingested counts and bytes cover only the events kept.
        ServerMetrics.ArrivedEvents.Add(unsuppressedEvents.Length);
        ServerMetrics.IngestedEvents.Add(i);
        ServerMetrics.IngestedData.Add(ingressBytes);
        input.IngestedEvents.Measure(i);
        input.ArrivedEvents.Measure(unsuppressedEvents.Length);
        input.IngestedBytes.Measure(ingressBytes);
    }
}
