/*
 * Serves the OpenTelemetry trace collector's Export call by passing each request to the shared
 * handler. It replies with an empty response unless the handler throws an RpcException.
 */
using Grpc.Core;
using OpenTelemetry.Proto.Collector.Trace.V1;

namespace Seq.Server.Web.Grpc;

class OpenTelemetryV1TraceService : TraceService.TraceServiceBase
{
    readonly OpenTelemetryGrpcHandler<ExportTraceServiceRequest> _handler;

    public OpenTelemetryV1TraceService(OpenTelemetryGrpcHandler<ExportTraceServiceRequest> handler)
    {
        _handler = handler;
    }

    public override Task<ExportTraceServiceResponse> Export(ExportTraceServiceRequest request, ServerCallContext context)
    {
        _handler.Export(request, context);

        return Task.FromResult(new ExportTraceServiceResponse());
    }
}
