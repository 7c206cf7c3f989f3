/*
 * Base MVC action result that collects a status code, headers and cookies through chainable
 * setters and applies them when executed; subclasses call the base first and then write the body.
 * Nothing is applied once the response has started. Only the async path is supported, and
 * ExecuteNoActionAsync runs the result on a bare HttpContext outside MVC routing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;

namespace Seq.Server.Web;

public class Response : ActionResult
{
	readonly List<(string, string, CookieOptions)> _cookies;
	readonly Dictionary<string, Microsoft.Extensions.Primitives.StringValues> _headers;
	int _statusCode;

	protected static readonly Encoding UTF8NoBomEncoding = new UTF8Encoding(false);

	public Response(HttpStatusCode statusCode = HttpStatusCode.OK)
	{
		_statusCode = (int) statusCode;
		_cookies = new List<(string, string, CookieOptions)>();
		_headers = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
	}

	public Response SetCookie(string name, string value, DateTime? expires)
	{
		// Cookies are HttpOnly and SameSite=Strict. A null expiry leaves Expires unset, which
		// makes a session cookie.
		_cookies.Add((name, value, new CookieOptions
		{
			Expires = expires != null ? new DateTimeOffset(expires.Value) : null,
			HttpOnly = true,
			SameSite = SameSiteMode.Strict
		}));
		return this;
	}

	public Response ClearCookie(string name)
	{
		// Clears a cookie by sending an empty value whose expiry is long past.
		_cookies.Add((name, "", new CookieOptions
		{
			Expires = new DateTimeOffset(new DateTime(1970, 1, 1)),
			HttpOnly = true,
			SameSite = SameSiteMode.Strict
		}));
		return this;
	}

	public Response SetHeader(string name, Microsoft.Extensions.Primitives.StringValues values)
	{
		_headers[name] = values;
		return this;
	}

	public Response SetStatusCode(HttpStatusCode code)
	{
		return SetStatusCode((int) code);
	}

	public Response SetStatusCode(int code)
	{
		_statusCode = code;
		return this;
	}

	public override Task ExecuteResultAsync(ActionContext context)
	{
		var httpContext = context.HttpContext;
		var response = httpContext.Response;

		if (response.HasStarted)
			return Task.CompletedTask;

		var https = httpContext.Request.IsHttps;

		// Each header replaces any value already set under that name.
		foreach (var (name, values) in _headers)
			response.Headers[name] = values;

		response.StatusCode = _statusCode;

		foreach (var (name, value, options) in _cookies)
		{
			// Secure follows the request scheme, so cookies sent over plain HTTP are not marked
			// Secure.
			options.Secure = https;
			response.Cookies.Append(name, value, options);
		}

		return Task.CompletedTask;
	}

	public sealed override void ExecuteResult(ActionContext context)
	{
		throw new NotSupportedException();
	}

	public Task ExecuteNoActionAsync(HttpContext context)
	{
		var actionContext = new ActionContext(context, new(), new ActionDescriptor());
		return ExecuteResultAsync(actionContext);
	}
}
