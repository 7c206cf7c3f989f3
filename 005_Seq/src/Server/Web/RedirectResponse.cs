/*
 * Redirects to a fixed location with 301 when permanent, else 302. The base is constructed with
 * 200 and is overridden here after the base applies headers and cookies.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Seq.Server.Web;

public class RedirectResponse : Response
{
	readonly string _redirectTo;
	readonly bool _permanent;

	public RedirectResponse(string redirectTo, bool permanent) : base(HttpStatusCode.OK)
	{
		_redirectTo = redirectTo;
		_permanent = permanent;
	}

	public override async Task ExecuteResultAsync(ActionContext context)
	{
		await base.ExecuteResultAsync(context);

		var response = context.HttpContext.Response;
		response.StatusCode = _permanent ? (int) HttpStatusCode.MovedPermanently : (int) HttpStatusCode.Redirect;
		response.Headers[HeaderNames.Location] = _redirectTo;
	}
}
