/*
 * Sends an OTLP metrics export request, returning a Task.
 */
using System.Threading.Tasks;
using OpenTelemetry.Proto.Collector.Metrics.V1;

namespace Seq.Diagnostics.Metrics.Exporter;

public interface IMetricsOtlpExporter
{
    Task SendAsync(ExportMetricsServiceRequest request);
}
