/*
 * Serves the OpenTelemetry logs collector's Export call by passing each request to the shared
 * handler. It replies with an empty response unless the handler throws an RpcException.
 */
using Grpc.Core;
using OpenTelemetry.Proto.Collector.Logs.V1;

namespace Seq.Server.Web.Grpc;

class OpenTelemetryV1LogsService : LogsService.LogsServiceBase
{
    readonly OpenTelemetryGrpcHandler<ExportLogsServiceRequest> _handler;

    public OpenTelemetryV1LogsService(OpenTelemetryGrpcHandler<ExportLogsServiceRequest> handler)
    {
        _handler = handler;
    }

    public override Task<ExportLogsServiceResponse> Export(ExportLogsServiceRequest request, ServerCallContext context)
    {
        _handler.Export(request, context);

        return Task.FromResult(new ExportLogsServiceResponse());
    }
}
