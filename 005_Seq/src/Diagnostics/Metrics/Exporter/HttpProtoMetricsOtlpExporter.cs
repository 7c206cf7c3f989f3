/*
 * Sends OTLP metrics export requests, serialized as protobuf, by HTTP POST to the v1/metrics path
 * under a configured base URL, adding the given headers to every request. One HttpClient is
 * created at construction and reused until Dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using Google.Protobuf;
using OpenTelemetry.Proto.Collector.Metrics.V1;

namespace Seq.Diagnostics.Metrics.Exporter;

[SuppressMessage("Reliability", "CA2000:Calls System.IDisposable.Dispose on object created by 'new SocketsHttpHandler()'", Justification = "It's disposed when _client is disposed")]
public class HttpProtoMetricsOtlpExporter(string otlpServerUrl, IEnumerable<(string Name, string Value)> headers) : IMetricsOtlpExporter, IDisposable
{
   private readonly HttpClient _client = CreateClient(otlpServerUrl, headers);

   public async Task SendAsync(ExportMetricsServiceRequest request) {
      var content = new ByteArrayContent(request.ToByteArray());
      content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
      using var response = await _client.PostAsync("v1/metrics", content);
      // A non-success status throws to the caller after the response is read.
      response.EnsureSuccessStatusCode();
   }

   public void Dispose() => _client.Dispose();

   static HttpClient CreateClient(string otlpServerUrl, IEnumerable<(string Name, string Value)> headers) {
      // Without a trailing slash, the relative "v1/metrics" would replace the last path segment,
      // so a base path of /otlp would resolve to /v1/metrics instead of /otlp/v1/metrics.
      if (!otlpServerUrl.EndsWith('/'))
         otlpServerUrl += "/";

      // Stop this handler flowing the caller's `Activity` as a `traceparent` header.
      var handler = new SocketsHttpHandler {
         ActivityHeadersPropagator = null
      };

      var client = new HttpClient(handler) {
         BaseAddress = new(otlpServerUrl)
      };

      foreach (var (name, value) in headers)
         client.DefaultRequestHeaders.Add(name, value);

      return client;
   }
}
