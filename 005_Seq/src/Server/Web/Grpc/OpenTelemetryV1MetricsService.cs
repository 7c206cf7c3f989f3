/*
 * Serves the OpenTelemetry metrics collector's Export call by passing each request to the shared
 * handler. It replies with an empty response unless the handler throws an RpcException first.
 */
using Grpc.Core;
using OpenTelemetry.Proto.Collector.Metrics.V1;

namespace Seq.Server.Web.Grpc;

class OpenTelemetryV1MetricsService : MetricsService.MetricsServiceBase
{
    readonly OpenTelemetryGrpcHandler<ExportMetricsServiceRequest> _handler;

    public OpenTelemetryV1MetricsService(OpenTelemetryGrpcHandler<ExportMetricsServiceRequest> handler)
    {
        _handler = handler;
    }

    public override Task<ExportMetricsServiceResponse> Export(ExportMetricsServiceRequest request, ServerCallContext context)
    {
        _handler.Export(request, context);

        return Task.FromResult(new ExportMetricsServiceResponse());
    }
}
