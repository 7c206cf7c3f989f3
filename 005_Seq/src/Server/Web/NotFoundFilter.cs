/*
 * Turns any result the action produced into a JSON 404 response whose Error message names the
 * requested path.
 */
using System.Net;

namespace Seq.Server.Web
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Filters;

    public class NotFoundFilter : IResultFilter
    {
        public void OnResultExecuting(ResultExecutingContext context)
        {
            var httpRequest = context.HttpContext.Request;
            // For a request to /api/x, the body's Error reads "The resource `/api/x` was not found
            // on this server."
            var response = new JsonResponse(
                SeqAspNetCoreController.CreateSerializer(),
                new
                {
                    Error = $"The resource `{httpRequest.Path}` was not found on this server."
                }).SetStatusCode((int) HttpStatusCode.NotFound);
            // Setting Result before execution discards the action's own result.
            context.Result = response;
        }

        public void OnResultExecuted(ResultExecutedContext context)
        {
        }
    }
}
