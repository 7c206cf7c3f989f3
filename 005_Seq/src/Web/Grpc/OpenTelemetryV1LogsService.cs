/*
 * Exposes the OTLP gRPC logs export endpoint: each request goes to the shared ingestion handler,
 * and an empty response is returned once it completes.
 */
using Grpc.Core;
using OpenTelemetry.Proto.Collector.Logs.V1;

namespace Seq.Web.Grpc;

class OpenTelemetryV1LogsService(
    OpenTelemetryGrpcHandler<ExportLogsServiceRequest> handler) : LogsService.LogsServiceBase
{
    public override async Task<ExportLogsServiceResponse> Export(
        ExportLogsServiceRequest request,
        ServerCallContext context)
    {
        await handler.Export(request, context);
        
        return new ExportLogsServiceResponse();
    }
}
