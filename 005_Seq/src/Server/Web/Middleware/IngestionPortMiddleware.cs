/*
 * Confines the configured ingestion ports to ingestion endpoints. A request that arrives on one of
 * those local ports for any other path gets a JSON 404 and never reaches the rest of the pipeline;
 * every other request passes through unchanged.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Seq.Api.Model.Shared;
using Seq.Config;

namespace Seq.Server.Web.Middleware
{
    internal class IngestionPortMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly int[] _ingestionPorts;

        public IngestionPortMiddleware(RequestDelegate next, SeqApiConfig apiConfig)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            if (apiConfig == null) throw new ArgumentNullException(nameof(apiConfig));
            // The port list is read once, here, and an empty list is rejected outright.
            _ingestionPorts = apiConfig.GetIngestionPorts();
            if (_ingestionPorts.Length == 0)
                throw new ArgumentException("Ingestion port middleware should only be enabled when `GetIngestionPorts()` returns a non-empty array.");
        }
        
        public async Task Invoke(HttpContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            if (IsForbiddenIngestionPortRequest(context.Request, out var forbiddenResponse))
            {
                await forbiddenResponse.ExecuteNoActionAsync(context);
                return;
            }
            
            await _next(context);
        }

        bool IsForbiddenIngestionPortRequest(HttpRequest request, out Response forbiddenResponse)
        {
            // Matches on the local port the connection was accepted on. For example, with
            // ingestion port 5341, a non-ingestion path requested on port 5341 is refused, while
            // an ingestion path on that port passes.
            if (_ingestionPorts.Contains(request.HttpContext.Connection.LocalPort) && !ApiConstants.IsIngestionPath(request.Path))
            {
                Serilog.Log.Debug("Attempt to {Method} {RequestUrl} on the configured ingestion-only ports {IngestionPorts}",
                    request.Method, request.GetDisplayUrl(), _ingestionPorts);
                forbiddenResponse = new JsonResponse(new JsonSerializer(), new ErrorPart { Error = "Not found." }, silenced: false, statusCode: HttpStatusCode.NotFound);
                return true;
            }

            forbiddenResponse = null;
            return false;
        }
    }
}
