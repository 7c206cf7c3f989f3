/*
 * Exposes the OTLP gRPC metrics export endpoint: each request goes to the shared ingestion
 * handler, and an empty response is returned only after it completes.
 */
using Grpc.Core;
using OpenTelemetry.Proto.Collector.Metrics.V1;

namespace Seq.Web.Grpc;

class OpenTelemetryV1MetricsService(
    OpenTelemetryGrpcHandler<ExportMetricsServiceRequest> handler) : MetricsService.MetricsServiceBase
{
    public override async Task<ExportMetricsServiceResponse> Export(
        ExportMetricsServiceRequest request,
        ServerCallContext context)
    {
        await handler.Export(request, context);
        
        return new ExportMetricsServiceResponse();
    }
}
