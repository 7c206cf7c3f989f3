/*
 * Sends OTLP metric export requests to a collector over gRPC through a single channel built from
 * the given server URL. The header list is turned into gRPC metadata once, at construction. Each
 * `SendAsync` awaits one export call on the shared channel, and `Dispose` releases that channel.
 */
using Grpc.Core;
using Grpc.Net.Client;
using OpenTelemetry.Proto.Collector.Metrics.V1;

using ExportMetricsServiceRequest = OpenTelemetry.Proto.Collector.Metrics.V1.ExportMetricsServiceRequest;

namespace Seq.Diagnostics.Metrics.Exporter;

public class GrpcMetricsOtlpExporter(string otlpServerUrl, IEnumerable<(string header, string value)> headers)
    : IMetricsOtlpExporter, IDisposable
{
    /// <summary>
    /// The channel owns its HttpClient and disposes it along with itself.
    /// </summary>
    readonly GrpcChannel _channel = GrpcChannel.ForAddress(otlpServerUrl,
        new GrpcChannelOptions
        {
            HttpClient = new HttpClient(new SocketsHttpHandler
            {
                // Disable trace context propagation for the HttpClient
                ActivityHeadersPropagator = null
            }),
            DisposeHttpClient = true
        });

    /// <summary>
    /// The header sequence is enumerated only here, so every request carries the same entries even
    /// if the source sequence changes later.
    /// </summary>
    readonly Metadata _metadata = [.. headers.Select(h => new Metadata.Entry(h.header, h.value))];

    public async Task SendAsync(ExportMetricsServiceRequest request)
    {
        // The generated client only wraps the shared channel, so connections are reused across
        // calls; any RPC failure surfaces as an exception from the awaited call.
        await new MetricsService.MetricsServiceClient(_channel).ExportAsync(request, _metadata);
    }

    public void Dispose() => _channel.Dispose();
}
