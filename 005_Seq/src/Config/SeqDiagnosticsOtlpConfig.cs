/*
 * Holds the optional settings for exporting internal diagnostics over OTLP and checks them in
 * Validate. Validate throws on the first bad value, in this order: endpoint, protocol, headers,
 * then sampling interval. A null or empty endpoint and null or empty headers are skipped, so an
 * unset section passes as long as the protocol parses.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Seq.Diagnostics.Otlp;

namespace Seq.Config;

class SeqDiagnosticsOtlpConfig : IValidateConfig
{
    [Description("Send Seq's internal diagnostics to an OTLP endpoint. When the protocol is gRPC, the endpoint is the base address of the gRPC server. When the protocol is HTTP/proto, the endpoint is the base URI that the OTLP service path, such as `v1/metrics`, will be appended to.")]
    public string? Endpoint { get; set; }

    [Description("A comma-separated list of key/value headers to apply to all outgoing OTLP requests.")]
    public string? Headers { get; set; }

    [Description("The protocol to send OTLP metrics with. The default is \"http/protobuf\". The value of \"grpc\" will send metrics via HTTP instead.")]
    public string? Protocol { get; set; }

    [Description("Interval (seconds) at which Seq will export internal metrics via OTLP. By default, `diagnostics.metricsSamplingIntervalSeconds` will be used.")]
    public int? MetricsSamplingIntervalSeconds { get; set; }

    public void Validate()
    {
        if (!string.IsNullOrEmpty(Endpoint) && !Uri.IsWellFormedUriString(Endpoint, UriKind.Absolute))
        {
            throw new Exception($"The `diagnostics.otlp.endpoint` value `{Endpoint}` is not well formed.");
        }

        if (!OtlpProtocolName.TryParse(Protocol, out _))
        {
            throw new Exception($"The `diagnostics.otlp.protocol` value `{Protocol}` is invalid.");
        }

        if (!string.IsNullOrEmpty(Headers))
        {
            // ToList walks every decoded header, so any error the decoder raises surfaces during
            // validation; the list itself is thrown away.
            GC.KeepAlive(BaggageFormat.DecodeBaggageString(Headers, "diagnostics.otlp.headers").ToList());
        }

        // A null interval compares false and passes, as does zero; only negative values fail.
        if (MetricsSamplingIntervalSeconds < 0)
        {
            throw new Exception($"The `diagnostics.otlp.metricsSamplingIntervalSeconds` value cannot be less than zero.");
        }
    }
}
