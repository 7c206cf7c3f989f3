/*
 * Sends a redirect to the given target: 301 when permanent, otherwise 302. The base is built with
 * 200, and the status is overwritten after the base result runs.
 */
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Seq.Web
{
    public class RedirectResponse : Response
    {
        readonly string _redirectTo;
        readonly bool _permanent;

        public RedirectResponse(string redirectTo, bool permanent = false) : base(HttpStatusCode.OK)
        {
            _redirectTo = redirectTo;
            _permanent = permanent;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            await base.ExecuteResultAsync(context);
            HttpResponse response = context.HttpContext.Response;
            response.StatusCode = (int)(_permanent ? HttpStatusCode.MovedPermanently : HttpStatusCode.Redirect);
            // The target is written to Location exactly as given, with no check or rewriting here.
            response.Headers[HeaderNames.Location] = _redirectTo;
        }
    }
}
