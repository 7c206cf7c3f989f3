/*
 * Serves UI/index.html at the root route, but first redirects any raw request URL that lacks a
 * trailing slash to the same URL with one.
 */
using System.Linq;
using Nancy;

namespace Seq.Server
{
    public class UIModule : NancyModule
    {
        public UIModule()
        {
            Get["/"] = _ =>
            {
                // Single throws unless the X-Seq-RawUrl header carries exactly one value.
                var rawUrl = this.Request.Headers["X-Seq-RawUrl"].Single();
                if (!rawUrl.EndsWith("/"))
                    return Response.AsRedirect(rawUrl + "/");

                return Response.AsFile("UI/index.html");
            };
        }
    }
}
