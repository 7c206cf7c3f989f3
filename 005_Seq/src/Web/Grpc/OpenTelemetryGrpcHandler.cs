using Flare.Ffi.Result;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Metrics.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using Seq.Config;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Engine;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Events;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.DiskStorage;
using Seq.Features.Inputs;
using Seq.Features.OpenTelemetry;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Metastore;
using Serilog;
using Seq.Data.Security;

namespace Seq.Web.Grpc;

/// <summary>
/// One export path shared by logs, metrics and traces; the request type changes only how events are
/// mapped.
/// </summary>
class OpenTelemetryGrpcHandler<TRequest>(
    IEventStore store,
    IDataStore dataStore,
    SystemSettings settings,
    InputApiKeyCache inputApiKeys,
    FreeStorageSpaceTracker freeStorageSpaceTracker,
    Lazy<DocumentSession> lazyDocumentSession,
    PrincipalSecurityStore permissionsCache,
    SeqStorageConfig storageConfig,
    IClock clock,
    IOpenTelemetryServiceRequestMapping<TRequest> requestMapping)
{
    public async Task Export(TRequest request, ServerCallContext context)
    {
        var httpContext = context.GetHttpContext();
        var currentPrincipal = httpContext.GetCurrentPrincipal();

        if (!permissionsCache.HasPermission(currentPrincipal, Permission.Ingest))
        {
            var isDefaultPublicPrincipal = currentPrincipal is DefaultPublicPrincipal;

            // Require API key to write the payload
            if (settings.Current.RequireApiKeyForWritingEvents)
            {
                ServerMetrics.UnauthorizedPayloads.Increment();
                
                if (isDefaultPublicPrincipal)
                    IngestionLog.ForEndpoint<OpenTelemetryGrpcHandler<TRequest>>(currentPrincipal).Debug("Rejecting payload from {ClientHostIP} due to missing or invalid API key", httpContext.Connection.RemoteIpAddress);
                else
                    IngestionLog.ForEndpoint<OpenTelemetryGrpcHandler<TRequest>>(currentPrincipal).Debug("Rejecting payload from {ClientHostIP} due to insufficient permission", httpContext.Connection.RemoteIpAddress);

                // The public principal has no credentials, so it gets Unauthenticated. A known
                // principal that lacks Ingest gets PermissionDenied.
                throw new RpcException(isDefaultPublicPrincipal ? 
                    new Status(StatusCode.Unauthenticated, "A valid API key is required for writing events.") : 
                    new Status(StatusCode.PermissionDenied, "No access has been granted."));
            }
            
            // Allow anonymous ingestion; a principal without permission is demoted to the public principal
            if (!isDefaultPublicPrincipal)
            {
                IngestionLog.ForEndpoint<OpenTelemetryGrpcHandler<TRequest>>(currentPrincipal).Debug("Accepting payload from {ClientHostIP} anonymously due to insufficient permission", httpContext.Connection.RemoteIpAddress);
                
                // The principal is read again because the old value still refers to the demoted
                // principal, and later logging and timestamp policy must use the public one.
                httpContext.DemoteToPublicPrincipal();
                currentPrincipal = httpContext.GetCurrentPrincipal();
            }
        }
        
        // This will be present if we have a valid API key
        httpContext.Items.TryGetValue("Seq-Ingestion-Counters", out var apiKeyCounters);

        // Without API key counters, the default key's settings, filters and metrics apply.
        var inputApiKey = (InputApiKey?)apiKeyCounters ?? inputApiKeys.GetDefault(lazyDocumentSession);
        
        // This runs after authorization, so rejected callers see auth errors rather than the
        // storage state.
        var freeSpaceResult = freeStorageSpaceTracker.Read();
        if (freeSpaceResult.IsFreeSpaceExhausted)
        {
            IngestionLog.ForEndpoint<OpenTelemetryGrpcHandler<TRequest>>(currentPrincipal).Debug("Rejecting payload because storage is exhausted");
            
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "Free storage space on this server has dropped below the configured limit."));
        }

        var timestampPolicy = inputApiKey.CreateTimestampPolicy(clock, storageConfig, IngestionLog.Log, currentPrincipal);

        if (!requestMapping.ReadFromServiceRequest(
                request,
                settings.Current.RawEventMaximumContentLength,
                timestampPolicy,
                inputApiKey.InputSettings.AppliedProperties, 
                out var events,
                out var error))
        {
            // Invalid payloads are counted both on the key and across the server.
            inputApiKey.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();
            
            IngestionLog.ForEndpoint<OpenTelemetryGrpcHandler<TRequest>>(currentPrincipal).Debug("Rejecting OpenTelemetry payload from {ClientHostIP}: {Reason}", httpContext.Connection.RemoteIpAddress, error);
            
            throw new RpcException(new Status(StatusCode.InvalidArgument, error!));
        }

        // An output buffer; as we filter input events they will be copied into this
        // array for adding to storage. The array is allocated at the size of input
        // events, so copying them all over is safe.
        var ingest = new (FlatEvent, StorageSchema)[events.Length];

        // countAccepted never exceeds events.Length, so writes into ingest stay in bounds.
        long bytesAccepted = 0;
        var countAccepted = 0;
        
        // This is the cut-off for events going to metrics; it will be the same for metric data
        // points arriving through OTel within a given payload, discriminating events accepted
        // into the regular store vs into metrics.
        var metricCutoff = clock.UtcNow.Subtract(storageConfig.GetMetricsIngestionWindow());
        var lateSamples = 0;
                
        foreach (var item in events)
        {
            var (evt, storageSchema) = item;
            
            // Events that the API key may not ingest are dropped here.
            if (inputApiKey.CanIngest(dataStore, evt))
            {
                // Anything that's destined for metrics but too old to be eligible isn't ingested
                if (storageSchema == StorageSchema.Series && evt.Key.AsTimestamp() < metricCutoff)
                {
                    lateSamples++;
                    continue;
                }

                // It's safe to mutate the array during the loop; we'll reallocate if any events
                // are filtered out in the check above.
                ingest[countAccepted] = (evt, storageSchema);

                ++countAccepted;

                bytesAccepted += evt.Value.Length;
            }
        }
        
        // Arrivals include every mapped event, even those dropped by the key or as late samples.
        ServerMetrics.ArrivedEvents.Add(ingest.Length);
        ServerMetrics.LateSamples.Add(lateSamples);
        
        inputApiKey.ArrivedEvents.Measure(ingest.Length);
        inputApiKey.LateSamples.Measure(lateSamples);

        try
        {
            // An empty or fully filtered payload skips storage and still returns success.
            if (countAccepted != 0)
            {
                // A copy is made only when events were dropped, because storage receives the whole
                // array.
                var trimmed = countAccepted == ingest.Length ? ingest : ingest[..countAccepted].ToArray();
                
                // Wait before responding to ensure commit
                await ServerMetrics.IngestionDuration
                    .TimeAsync(new ServerMetrics.IngestionAttributes("grpc", null), () => store.AddAsync(trimmed));
            }
        }
        catch (Exception ex)
        {
            // Only storage exhaustion maps to ResourceExhausted; every other failure becomes
            // Internal, with no details sent to the client.
            var code = ex is ExhaustedErrorException ? StatusCode.ResourceExhausted : StatusCode.Internal;
            
            IngestionLog.ForEndpoint<OpenTelemetryGrpcHandler<TRequest>>(currentPrincipal).Debug(ex, "Exception raised when writing to event storage");
            
            throw new RpcException(new Status(code, "An error occurred writing to event storage."));
        }

        // Ingested totals are recorded only after the write has committed.
        ServerMetrics.IngestedEvents.Add(countAccepted);
        ServerMetrics.IngestedData.Add(bytesAccepted);
        
        inputApiKey.IngestedEvents.Measure(countAccepted);
        inputApiKey.IngestedBytes.Measure(bytesAccepted);
    }
}
