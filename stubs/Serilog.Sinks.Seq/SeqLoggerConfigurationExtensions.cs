// Stand-in for the Serilog sink package that sends events to a server of this product (its maker's
// package, not used here): events are batched and posted as compact JSON lines to the server's
// `ingest/clef` endpoint, with the API key in the `X-Seq-ApiKey` header, as this program's own
// ingestion endpoint accepts them. Only the members that the program calls.
using System.Net.Http.Headers;
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Serilog;

public static class SeqLoggerConfigurationExtensions
{
    public static LoggerConfiguration Seq(
        this LoggerSinkConfiguration loggerSinkConfiguration,
        string serverUrl,
        int batchPostingLimit = 1000,
        string? apiKey = null,
        long? eventBodyLimitBytes = 256 * 1024,
        long? queueSizeLimit = 100000,
        HttpMessageHandler? messageHandler = null)
    {
        ArgumentNullException.ThrowIfNull(loggerSinkConfiguration);
        ArgumentNullException.ThrowIfNull(serverUrl);

        var sink = new ClefPostingSink(new Uri(new Uri(serverUrl.TrimEnd('/') + "/"), "ingest/clef"), apiKey, eventBodyLimitBytes, messageHandler);
        return loggerSinkConfiguration.Sink(sink, new BatchingOptions
        {
            BatchSizeLimit = batchPostingLimit,
            QueueLimit = queueSizeLimit is { } limit ? (int)Math.Min(limit, int.MaxValue) : null
        });
    }

    /// <summary>
    /// Each event is posted as it is written, and a failed post throws back to the caller.
    /// </summary>
    public static LoggerConfiguration Seq(
        this LoggerAuditSinkConfiguration loggerAuditSinkConfiguration,
        string serverUrl,
        string? apiKey = null,
        HttpMessageHandler? messageHandler = null)
    {
        ArgumentNullException.ThrowIfNull(loggerAuditSinkConfiguration);
        ArgumentNullException.ThrowIfNull(serverUrl);

        var sink = new ClefPostingSink(new Uri(new Uri(serverUrl.TrimEnd('/') + "/"), "ingest/clef"), apiKey, null, messageHandler);
        return loggerAuditSinkConfiguration.Sink(sink);
    }

    sealed class ClefPostingSink(Uri endpoint, string? apiKey, long? eventBodyLimitBytes, HttpMessageHandler? messageHandler)
        : IBatchedLogEventSink, ILogEventSink, IDisposable
    {
        readonly HttpClient _client = messageHandler != null ? new HttpClient(messageHandler) : new HttpClient();
        readonly CompactJsonFormatter _formatter = new();

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var payload = new StringBuilder();
            foreach (var logEvent in batch)
            {
                var line = new StringWriter();
                _formatter.Format(logEvent, line);
                // Oversized events are dropped rather than rejected by the server with the whole batch.
                if (eventBodyLimitBytes is { } limit && Encoding.UTF8.GetByteCount(line.ToString()) > limit)
                    continue;
                payload.Append(line);
            }

            if (payload.Length == 0)
                return;

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(payload.ToString(), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.serilog.clef");
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Add("X-Seq-ApiKey", apiKey);

            using var response = await _client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        public void Emit(LogEvent logEvent) => EmitBatchAsync([logEvent]).GetAwaiter().GetResult();

        public void Dispose() => _client.Dispose();
    }
}
