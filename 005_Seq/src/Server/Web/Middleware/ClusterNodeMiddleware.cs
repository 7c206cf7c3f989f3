/*
 * Forwards a request to another cluster node when the cluster proxy reports that forwarding is
 * enabled, and otherwise passes it down the pipeline. Forwarding goes through the YARP
 * IHttpForwarder with a dedicated HTTP client. A nested transformer counts hops in an
 * X-Seq-Forwarded header, waits exponentially longer at each hop and gives up with 503 once the
 * count passes five. A failed forward, or an enabled proxy with no target address, becomes a 503
 * response written directly.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using System.Net;
using Seq.Cluster.ApiProxy;
using Yarp.ReverseProxy.Forwarder;
using System.Net.Http;
using Seq.Api;
using System.Threading;

namespace Seq.Server.Web.Middleware;

class ClusterNodeMiddleware
{
    /// <summary>
    /// Highest incoming forwarded count still accepted; a request arriving with a count of 6 or
    /// more is refused.
    /// </summary>
    const int MaxRequestBounces = 5;

    readonly RequestDelegate _next;
    readonly ClusterApiProxy _clusterApiProxy;

    readonly ForwarderRequestConfig _forwarderRequestConfig = new();
    readonly CustomTransformer _transformer = new();
    readonly HttpMessageInvoker _client;

    public ClusterNodeMiddleware(RequestDelegate next, ClusterApiProxy clusterApiProxy)
    {
        _next = next;
        _clusterApiProxy = clusterApiProxy;

        // This one invoker serves every request through this middleware instance. Redirects,
        // decompression and cookies are off, so this client passes responses through unchanged.
        // Pooled connections are replaced every two minutes.
        _client = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            EnableMultipleHttp2Connections = true,
            ActivityHeadersPropagator = null,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        });
    }

    public async Task Invoke(HttpContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // When forwarding is enabled, address is the node to forward to, and null means no target
        // is known.
        if (_clusterApiProxy.IsEnabled(out var address))
        {
            if (address != null)
            {
                var proxy = context.RequestServices.GetRequiredService<IHttpForwarder>();
                // SendAsync copies the request to the address, applying CustomTransformer. A
                // result other than None is reported as 503 with the error name.
                var error = await proxy.SendAsync(context, address.ToString(), _client, _forwarderRequestConfig, _transformer);
                if (error != ForwarderError.None)
                {
                    var response = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, $"The request failed ({error}).");
                    await response.ExecuteNoActionAsync(context);
                }
            }
            else
            {
                var response = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, "The request could not be routed.");
                await response.ExecuteNoActionAsync(context);
            }
        }
        else
        {
            await _next(context);
        }
    }

    sealed class CustomTransformer : HttpTransformer
    {
        public override async ValueTask TransformRequestAsync(HttpContext context, HttpRequestMessage proxyRequest, string destinationPrefix, CancellationToken cancellationToken)
        {
            await base.TransformRequestAsync(context, proxyRequest, destinationPrefix, cancellationToken);

            // The count stays zero for a request that has not been forwarded before.
            var bounces = 0;
            if (context.Request.Headers.TryGetValue("X-Seq-Forwarded", out var bouncesText))
            {
                // A WebSocket request that has already been forwarded is refused instead of being
                // forwarded again.
                if (context.WebSockets.IsWebSocketRequest)
                {
                    var errorResponseA = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, $"No suitable node is available.");
                    await errorResponseA.ExecuteNoActionAsync(context);
                    return;
                }

                // A header with several values, a non-number or a negative number is treated as a
                // first hop, count 0.
                if (bouncesText.Count != 1 || !int.TryParse(bouncesText[0], out bounces) || bounces < 0)
                {
                    bounces = 0;
                }

                if (bounces > MaxRequestBounces)
                {
                    var errorResponseA = SeqAspNetCoreController.Error(HttpStatusCode.ServiceUnavailable, $"No suitable node is available ({bounces} bounces).");
                    await errorResponseA.ExecuteNoActionAsync(context);
                    return;
                }

                // The wait doubles per hop: count 0 waits 200 ms, count 1 waits 400 ms and count 5
                // waits 6.4 s. The count is then incremented for the next node.
                var delay = TimeSpan.FromMilliseconds(200 * Math.Pow(2, bounces));
                await Task.Delay(delay, cancellationToken);
                bounces++;
            }

            // Replaces the copied header with the count, incremented when received, formatted in
            // invariant culture.
            proxyRequest.Headers.Remove("X-Seq-Forwarded");
            proxyRequest.Headers.Add("X-Seq-Forwarded", bounces.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Strip the host header, so that Data Protection doesn't reject the action links in our response
            // as being meant for a different host. The outbound host header must be bypassed to prevent GOAWAY
            // responses from intermediary HTTP/2 gateways like Traefik, IIS, and Kestrel when the host header
            // doesn't match. Under certain conditions it's possible for this to create a forwarding loop, but
            // these should resolve via ordinary load sharing retries.
            proxyRequest.Headers.Host = null;
        }
    }
}
