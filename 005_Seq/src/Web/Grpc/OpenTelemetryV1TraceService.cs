/*
 * Exposes the OTLP gRPC trace export endpoint: each request goes to the shared ingestion handler,
 * and an empty response is returned once it completes.
 */
using Grpc.Core;
using OpenTelemetry.Proto.Collector.Trace.V1;

namespace Seq.Web.Grpc;

class OpenTelemetryV1TraceService(
    OpenTelemetryGrpcHandler<ExportTraceServiceRequest> handler) : TraceService.TraceServiceBase
{
    public override async Task<ExportTraceServiceResponse> Export(
        ExportTraceServiceRequest request,
        ServerCallContext context)
    {
        await handler.Export(request, context);
        
        return new ExportTraceServiceResponse();
    }
}
