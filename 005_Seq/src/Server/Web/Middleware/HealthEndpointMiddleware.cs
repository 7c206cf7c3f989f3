/*
 * Answers requests for /health with a JSON status body and passes every other path on. An
 * unavailable server gets 503. An available one gets 200, and when a cluster proxy is registered
 * the body also carries the current node id, or null when membership has none.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Membership;

namespace Seq.Server.Web.Middleware;

class HealthEndpointMiddleware
{
    const string UnavailableContent = "{\"status\":\"unhealthy\",\"description\":\"The Seq node is out of service.\"}";
    const string SingleNodeInServiceContent = "{\"status\":\"healthy\",\"description\":\"The Seq node is in service.\"}";

    static readonly PathString HealthEndpoint = new("/health");

    readonly RequestDelegate _next;
    readonly ServerStatus _serverStatus;
    readonly IMembershipLookup _membershipLookup;
    readonly ClusterApiProxy? _clusterApiProxy;

    public HealthEndpointMiddleware(RequestDelegate next, ServerStatus serverStatus, IMembershipLookup membershipLookup, ClusterApiProxy? clusterApiProxy = null)
    {
        _next = next;
        _serverStatus = serverStatus;
        _membershipLookup = membershipLookup;
        _clusterApiProxy = clusterApiProxy;
    }

    public async Task Invoke(HttpContext context)
    {
        // PathString equality ignores case, so /Health matches too, while subpaths such as
        // /health/x fall through.
        if (context.Request.Path != HealthEndpoint)
        {
            await _next(context);
            return;
        }

        var isAvailable = _serverStatus.IsAvailable(out var unavailabilityReason);
        HttpStatusCode responseStatusCode;
        string? responseContent;
        if (!isAvailable)
        {
            responseStatusCode = HttpStatusCode.ServiceUnavailable;
            responseContent = UnavailableContent;
        }
        else if (_clusterApiProxy == null)
        {
            responseStatusCode = HttpStatusCode.OK;
            responseContent = SingleNodeInServiceContent;
        }
        else
        {
            var currentNodeId = _membershipLookup.CurrentNodeId;
            responseStatusCode = HttpStatusCode.OK;
            // The n format gives 32 hex digits without hyphens, quoted as a JSON string; with no
            // id the value is the JSON literal null.
            responseContent = "{\"status\":\"healthy\",\"description\":\"The Seq node is in service.\",\"cluster\":{\"nodeId\":" + (currentNodeId.HasValue ? $"\"{currentNodeId.Value:n}\"" : "null" ) + "}}";
        }

        context.Response.StatusCode = (int)responseStatusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        // Status and content type must be set before this write starts the response.
        await context.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(responseContent!));
    }
}
