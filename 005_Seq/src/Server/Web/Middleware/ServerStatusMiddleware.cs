/*
 * Short-circuits every request with a 503 JSON body while ServerStatus reports the server
 * unavailable; otherwise it passes the request on.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Seq.Server.Web.Middleware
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

            if (!_serverStatus.IsAvailable(out var message))
            {
                // The Status field joins a fixed prefix with the status message, e.g. a message
                // "Starting up." gives "Seq is unavailable. Starting up."
                var response = new JsonResponse(new JsonSerializer(), new { Status = "Seq is unavailable. " + message }, silenced: false, statusCode: HttpStatusCode.ServiceUnavailable);
                await response.ExecuteNoActionAsync(context);
                return;
            }

            await _next(context);
        }
    }
}
