/*
 * Answers every request with a 503 JSON error while the server reports itself unavailable, and
 * otherwise passes requests on. Availability is checked on each request.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Seq.Web.Middleware
{
    class ServerStatusMiddleware
    {
        readonly RequestDelegate _next;
        readonly ServerStatus _serverStatus;

        public ServerStatusMiddleware(RequestDelegate next, ServerStatus serverStatus)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _serverStatus = serverStatus ?? throw new ArgumentNullException(nameof(serverStatus));
        }

        public async Task Invoke(HttpContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            if (!_serverStatus.IsAvailable(out var reason))
            {
                // The reason text is appended to a fixed message: a reason of "Starting up." gives
                // "Seq is unavailable. Starting up.".
                var response = new JsonResponse(new JsonSerializer(), new { Error = $"Seq is unavailable. {reason}" }, false, HttpStatusCode.ServiceUnavailable, "application/json");
                await response.ExecuteNoActionAsync(context);
            }
            else
            {
                await _next(context);
            }
        }
    }
}
