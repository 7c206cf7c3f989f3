/*
 * Checks the cluster API proxy on every request. When forwarding is off, the request goes to the
 * next middleware. Otherwise it is sent to the destination node with YARP's `IHttpForwarder`,
 * using a client and transformer shared by all requests. A 503 is written when no destination is
 * known or forwarding fails. The nested transformer copies headers and counts hops in
 * `X-Seq-Forwarded`. It waits longer on each repeated hop and refuses once the count exceeds
 * `MaxRequestBounces`.
 */
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Seq.Cluster.ApiProxy;
using Serilog;
using Yarp.ReverseProxy.Forwarder;

namespace Seq.Web.Middleware;

class ClusterNodeMiddleware
{
    readonly RequestDelegate _next;
    readonly ClusterApiProxy _clusterApiProxy;
    /// <summary>
    /// Built once in the constructor, so every forwarded request reuses the same handler and its
    /// connection pool.
    /// </summary>
    readonly HttpMessageInvoker _client;

    // This provides some resilience in the case of leader changes, but is still not guaranteed
    // for longer write operations.
    const int MaxRequestBounces = 5;

    readonly ForwarderRequestConfig _forwarderRequestConfig = new();

    /// <summary>
    /// WebSocket requests are forwarded with HTTP/1.1 instead of the default version used by
    /// `_forwarderRequestConfig`.
    /// </summary>
    readonly ForwarderRequestConfig _webSocketForwarderRequestConfig = new()
    {
        Version = HttpVersion.Version11
    };

    /// <summary>
    /// Holds no per-request state, so one instance serves every forwarded request.
    /// </summary>
    readonly ClusterRequestForwardingTransformer _transformer = new();

    public ClusterNodeMiddleware(RequestDelegate next, ClusterApiProxy clusterApiProxy)
    {
        _next = next;
        _clusterApiProxy = clusterApiProxy;

        // Redirects, cookies and compressed bodies pass through untouched for the caller to
        // handle. Connections are recycled after two minutes, and a connect attempt gives up after
        // fifteen seconds.
        _client = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            EnableMultipleHttp2Connections = true,
            ActivityHeadersPropagator = null,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        });
    }

    public async Task Invoke(HttpContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        
        // An enabled proxy with a null destination means the request must be forwarded but no
        // target is known, which leads to the 503 below.
        if (_clusterApiProxy.IsEnabled(out var destinationUri))
        {
            if (destinationUri != null)
            {
                var forwarder = context.RequestServices.GetRequiredService<IHttpForwarder>();
                var forwarderRequestConfig = context.WebSockets.IsWebSocketRequest
                    ? _webSocketForwarderRequestConfig
                    : _forwarderRequestConfig;

                // The proxied response is written straight into `context`; `err` reports whether
                // sending or copying failed.
                var err = await forwarder.SendAsync(context, destinationUri.ToString(), _client,
                    forwarderRequestConfig,
                    _transformer);
                
                if (err != ForwarderError.None)
                {
                    // The error name goes into the message, for example `The request failed
                    // (Request).`
                    var failure = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, $"The request failed ({err}).");
                    await failure.ExecuteNoActionAsync(context);               
                }
            }
            else
            {
                var failure = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, "The request could not be routed.");
                await failure.ExecuteNoActionAsync(context);
            }
        }
        else
        {
            await _next(context);
        }
    }

    sealed class ClusterRequestForwardingTransformer : HttpTransformer
    {
        public override async ValueTask TransformRequestAsync(HttpContext context,
            HttpRequestMessage proxyRequest, string destinationPrefix, CancellationToken cancellationToken)
        {
            // Copy all request headers
            await base.TransformRequestAsync(context, proxyRequest, destinationPrefix, cancellationToken);
            
            // A request arriving without the header is sent on with a count of 1.
            var forwards = 1;
            if (context.Request.Headers.TryGetValue("X-Seq-Forwarded", out var forwardedFor))
            {
                // No retries for WebSocket upgrades, as a failed upgrade may have given the client a
                // non-upgraded response, so the client is expected to send a new request for a retry.
                if (context.WebSockets.IsWebSocketRequest)
                {
                    var failure = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, "No suitable node is available.");
                    await failure.ExecuteNoActionAsync(context);
                    return;
                }
                
                // The header must appear once and hold a non-negative integer; a repeated header,
                // non-numeric text or a negative number is rejected.
                if (forwardedFor.Count != 1 || !int.TryParse(forwardedFor[0], out forwards) || forwards < 0)
                {
                    var failure = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable,
                        "An invalid `X-Seq-Forwarded` header was received.");
                    await failure.ExecuteNoActionAsync(context);
                    return;
                }
                
                if (forwards == 0)
                {
                    // There's a poorly-placed reliance in `NetworkConfiguration` on zero-meaning-unknown.
                    forwards = 1;
                }

                // Worked values: an incoming 1 becomes 2, an incoming 0 is treated as 1 and also
                // becomes 2, and an incoming 4 becomes 5 and is still allowed. An incoming 5
                // becomes 6, which exceeds `MaxRequestBounces`.
                forwards += 1;

                if (forwards > MaxRequestBounces)
                {
                    var failure = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable,
                        $"No suitable node is available ({forwards} bounces).");
                    await failure.ExecuteNoActionAsync(context);
                    return;
                }

                // The wait is 200 ms × 2^forwards: 800 ms at 2, 1600 ms at 3, 3200 ms at 4 and
                // 6400 ms at 5. An aborted request cancels the wait through `cancellationToken`.
                await Task.Delay(TimeSpan.FromMilliseconds(200 * Math.Pow(2, forwards)), cancellationToken);
            }

            // Removing first replaces the value copied from the incoming request, so exactly one
            // count goes out.
            proxyRequest.Headers.Remove("X-Seq-Forwarded");
            proxyRequest.Headers.Add("X-Seq-Forwarded", forwards.ToString(CultureInfo.InvariantCulture));
            
            // Same as `nginx proxy_set_header Host $proxy_host;`.
            proxyRequest.Headers.Host = null;
        }
    }
}
