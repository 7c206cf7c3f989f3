/*
 * Adds tags to the request's HTTP metrics after the rest of the pipeline finishes. A cancellation
 * error type is added when the client aborted, and the numeric gRPC status is added for gRPC
 * requests. Tagging runs in a finally block, so it also happens when later middleware throws. It
 * does nothing when no metrics tags feature is present.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Web.Middleware;

class RequestMetricsTagsMiddleware
{
    readonly RequestDelegate _next;

    public RequestMetricsTagsMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        finally
        {
            if (context.Features.Get<IHttpMetricsTagsFeature>()?.Tags is { } tags)
            {
                if (context.RequestAborted.IsCancellationRequested)
                    tags.Add(new KeyValuePair<string, object?>("error.type", ErrorTypes.Cancelled));
                
                if (IsGrpc(context.Request) && TryGetGrpcStatus(context, out int grpcStatus))
                    tags.Add(new KeyValuePair<string, object?>("rpc.grpc.status_code", grpcStatus));
            }
        }
    }

    /// <summary>
    /// Any content type starting with application/grpc, ignoring case, counts, including variants
    /// such as application/grpc+proto.
    /// </summary>
    static bool IsGrpc(HttpRequest request) 
        => request.ContentType?.StartsWith("application/grpc", StringComparison.OrdinalIgnoreCase) ?? false;

    static bool TryGetGrpcStatus(HttpContext context, out int grpcStatus)
    {
        var status = context.Response.Headers["grpc-status"];
        // The status is looked for in the response headers first, then in the response trailers;
        // if neither has it, status stays empty.
        if (status.Count == 0)
            status = context.Features.Get<IHttpResponseTrailersFeature>()?.Trailers["grpc-status"] ?? default;
        // NumberStyles.None accepts only plain digits, so "0" parses, but " 0" or "-1" fails and
        // no status tag is added.
        return int.TryParse((string?)status, NumberStyles.None, CultureInfo.InvariantCulture, out grpcStatus);
    }
}
