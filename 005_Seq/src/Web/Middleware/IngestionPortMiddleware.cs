/*
 * Restricts the configured ingestion-only ports. A request accepted on one of those ports for
 * anything other than an ingestion path gets a JSON 404, logged at debug level. All other requests
 * continue down the pipeline. The port list is read from the API configuration once, at
 * construction.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Seq.Api.Model.Shared;
using Seq.Config;

namespace Seq.Web.Middleware
{
    class IngestionPortMiddleware
    {
        readonly RequestDelegate _next;
        readonly int[] _ingestionPorts;

        public IngestionPortMiddleware(RequestDelegate next, SeqApiConfig apiConfig)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            if (apiConfig == null) throw new ArgumentNullException(nameof(apiConfig));

            _ingestionPorts = apiConfig.GetIngestionPorts();
            // An empty list could never match a request, so construction rejects it and callers
            // must check the ports before registering this middleware.
            if (_ingestionPorts.Length == 0)
                throw new ArgumentException("Ingestion port middleware should only be enabled when `GetIngestionPorts()` returns a non-empty array.");
        }

        public async Task Invoke(HttpContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            
            if (IsForbiddenIngestionPortRequest(context.Request, out var forbiddenResponse))
                await forbiddenResponse.ExecuteNoActionAsync(context);
            else
                await _next(context);
        }
        
        bool IsForbiddenIngestionPortRequest(HttpRequest request, out Response forbiddenResponse)
        {
            // The check uses the local port the connection arrived on, not the Host header. With
            // ports [5342], a UI request on 5342 is refused, while an ingestion request on 5342 or
            // any request on another port passes.
            if (_ingestionPorts.Contains(request.HttpContext.Connection.LocalPort) && !ApiConstants.IsIngestionPath(request.Path))
            {
                Serilog.Log.Debug("Attempt to {Method} {RequestUrl} on the configured ingestion-only ports {IngestionPorts}",
                    request.Method, request.GetDisplayUrl(), _ingestionPorts);
                // The refusal is a 404 with an ErrorPart body, not a 403. It is written without
                // running the rest of the pipeline.
                forbiddenResponse = new JsonResponse(new JsonSerializer(), new ErrorPart { Error = "Not found." }, false, HttpStatusCode.NotFound, "application/json");
                return true;
            }

            forbiddenResponse = null;
            return false;
        }
    }
}
