/*
 * Runs as a server task that exports a snapshot of resource metrics over OTLP when an endpoint is
 * configured. Each run reads the protocol and headers from configuration, creates a gRPC or
 * HTTP/protobuf exporter, sends one request and then disposes the exporter. Exceptions pass
 * through a debouncing filter whose callback counts failed exports.
 */
using Google.Protobuf;
using Seq.Config;
using Seq.Diagnostics.Metrics.Exporter;
using Seq.Diagnostics.Otlp;
using Seq.Engine.Time;
using Seq.Tasks;
using Seq.Util;

namespace Seq.Diagnostics.Metrics;

class MetricsOtlpExportTask : IServerTask
{
    readonly SeqDiagnosticsConfig _config;
    readonly DebouncingExceptionFilter _filter;
    readonly ResourceMetricsSnapshotBuilder _resourceMetricsSnapshotBuilder;
    
    public MetricsOtlpExportTask(IClock clock, ResourceMetricsSnapshotBuilder resourceMetricsSnapshotBuilder, SeqDiagnosticsConfig config)
    {
        // The callback increments the failed-export counter. The seven-minute window goes to the
        // filter, which decides whether an exception is swallowed.
        _filter = new(
            clock: clock,
            debounceWindow: TimeSpan.FromMinutes(7),
            _ => ServerMetrics.FailedOtlpMetricExports.Increment());
        _resourceMetricsSnapshotBuilder = resourceMetricsSnapshotBuilder;
        _config = config;
    }
    
    public void Execute(CancellationToken cancel)
    {
        try
        {
            // Without an endpoint, export is disabled and the run does nothing.
            if (_config.Otlp.Endpoint == null)
                return;
            
            if (!OtlpProtocolName.TryParse(_config.Otlp.Protocol, out var protocol))
                throw new Exception($"The specified OTLP protocol name `{_config.Otlp.Protocol} is invalid.");
            
            var headers = BaggageFormat.DecodeBaggageString(_config.Otlp.Headers, "<config>");

            // A protocol that parses but is absent falls back to HTTP/protobuf.
            IMetricsOtlpExporter exportTask = (protocol ?? "http/protobuf") switch
            {
                "grpc" => new GrpcMetricsOtlpExporter(_config.Otlp.Endpoint!, headers),
                "http/protobuf" => new HttpProtoMetricsOtlpExporter(_config.Otlp.Endpoint!, headers),
                _ => throw new ArgumentOutOfRangeException($"Unsupported protocol `{protocol}`.")
            };
            
            try
            {
                var request = new OpenTelemetry.Proto.Collector.Metrics.V1.ExportMetricsServiceRequest();
                request.ResourceMetrics.Add(_resourceMetricsSnapshotBuilder.SnapshotResourceMetrics());

                // Blocks until the send completes. Cancellation ends the wait with an exception
                // that goes through the same filter.
                exportTask.SendAsync(request).Wait(cancel);
            }
            finally
            {
                (exportTask as IDisposable)?.Dispose();
            }
        }
        catch (Exception ex) when (_filter.ShouldIgnore(ex))
        {
        }
    }
}
