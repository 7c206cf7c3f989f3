/*
 * Serves UI/index.html at the root route, but first redirects when the raw request URL from the
 * X-Seq-RawUrl header lacks a trailing slash.
 */
using Nancy;
using Nancy.Responses;
using System.Linq;


namespace Seq.UI
{
    public class UIModule : NancyModule
    {
        public UIModule()
        {
            Get["/"] = _ =>
            {
                // Single throws unless the header has exactly one value.
                var rawUrl = Request.Headers["X-Seq-RawUrl"].Single();
                if (!rawUrl.EndsWith("/"))
                    return Response.AsRedirect(rawUrl + "/", RedirectResponse.RedirectType.SeeOther);
                return Response.AsFile("UI/index.html");
            };
        }
    }
}
