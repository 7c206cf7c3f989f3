/*
 * Nancy status code handler that replaces the body of every 404 response with a JSON object whose
 * Error names the requested path. The 404 status is kept.
 */
using Nancy;
using Nancy.ErrorHandling;

namespace Seq.Server.Web
{
    public class NotFoundHandler : IStatusCodeHandler
    {
        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.NotFound;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            // Uses SeqNancyModule's static Json and CreateSerializer helpers, since there is no
            // module instance here.
            var response = SeqNancyModule.Json(
                SeqNancyModule.CreateSerializer(),
                new {Error = $"The resource `{context.Request.Url.Path}` was not found on this server."});

            response.StatusCode = statusCode;
            context.Response = response;
        }
    }
}
