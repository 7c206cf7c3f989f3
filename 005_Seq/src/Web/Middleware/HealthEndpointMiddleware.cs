/*
 * Answers requests whose path is exactly `/health` with a JSON status body, and passes every other
 * request along. If the server status is unavailable, the node reports unhealthy with 503.
 * Otherwise it returns 200. The body gains a `cluster` section with the current node id only when
 * a `ClusterApiProxy` was supplied.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using System.Text;
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Membership;

namespace Seq.Web.Middleware;

class HealthEndpointMiddleware
{
    const string UnavailableContent = """
        {"status":"unhealthy","description":"The Seq node is out of service."}
        """;

    const string SingleNodeInServiceContent = """
        {"status":"healthy","description":"The Seq node is in service."}
        """;

    /// <summary>
    /// `PathString` equality ignores case, so `/HEALTH` also matches; `/health/` does not.
    /// </summary>
    static readonly PathString HealthEndpoint = new("/health");

    readonly RequestDelegate _next;
    readonly ServerStatus _serverStatus;
    readonly IMembershipLookup _membershipLookup;
    /// <summary>
    /// Optional constructor argument; whether it is null alone decides between the single-node and
    /// cluster bodies.
    /// </summary>
    readonly ClusterApiProxy? _clusterApiProxy;

    public HealthEndpointMiddleware(RequestDelegate next, ServerStatus serverStatus,
        IMembershipLookup membershipLookup, ClusterApiProxy? clusterApiProxy = null)
    {
        _next = next;
        _serverStatus = serverStatus;
        _membershipLookup = membershipLookup;
        _clusterApiProxy = clusterApiProxy;
    }

    public async Task Invoke(HttpContext context)
    {
        if (context.Request.Path != HealthEndpoint)
        {
            await _next(context);
        }
        else
        {
            // The reason for unavailability is discarded, so the body never says why the node is
            // out of service.
            var isInService = _serverStatus.IsAvailable(out _);
            HttpStatusCode status;
            string content;

            if (!isInService)
            {
                status = HttpStatusCode.ServiceUnavailable;
                content = UnavailableContent;
            }
            else if (_clusterApiProxy == null)
            {
                status = HttpStatusCode.OK;
                content = SingleNodeInServiceContent;
            }
            else
            {
                var nodeId = _membershipLookup.CurrentNodeId;
                // The `n` format writes the id as 32 hex digits without hyphens, quoted as a JSON
                // string; a missing id becomes JSON `null`.
                var formattedNodeId = nodeId.HasValue ? $"\"{nodeId.Value:n}\"" : "null";
                
                status = HttpStatusCode.OK;
                // With `$$$`, only triple braces interpolate, so the single braces stay literal
                // JSON.
                content = $$$"""{"status":"healthy","description":"The Seq node is in service.","cluster":{"nodeId":{{{formattedNodeId}}}}}""";
            }
            
            // Status and content type must be set before the body is written, because writing
            // starts the response.
            context.Response.StatusCode = (int) status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(content));            
        }
    }
}
