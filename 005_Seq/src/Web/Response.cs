/*
 * Carries a status code, headers and cookies on an MVC action result and copies them onto the
 * ASP.NET Core response when it runs. The setters return the same instance so calls chain. Nothing
 * touches the HTTP response until ExecuteResultAsync runs. ExecuteNoActionAsync reaches it outside
 * an MVC action.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Seq.Web;

// ReSharper disable InconsistentNaming

public class Response : ActionResult
{
    readonly List<(string, string, CookieOptions)> _cookies;
    readonly Dictionary<string, StringValues> _headers;

    int _statusCode;

    protected static readonly Encoding UTF8NoBomEncoding = new UTF8Encoding(false);

    public Response(HttpStatusCode statusCode = HttpStatusCode.OK)
    {
        _statusCode = (int)statusCode;
        _cookies = [];
        _headers = new Dictionary<string, StringValues>();
    }

    public Response SetCookie(string name, string value, DateTime? expires)
    {
        // Every cookie is HttpOnly and SameSite=Strict. Its Secure flag is decided only at
        // execution, from the request.
        _cookies.Add((name, value, new CookieOptions
                                   {
                                       Expires = expires,
                                       HttpOnly = true,
                                       SameSite = SameSiteMode.Strict
                                   }));
        return this;
    }

    public Response ClearCookie(string name)
    {
        // An empty value with an already-past expiry makes the browser drop its copy of the
        // cookie.
        this._cookies.Add((name, "", new CookieOptions
                                     {
                                         Expires = new DateTime(1970, 1, 1),
                                         HttpOnly = true,
                                         SameSite = SameSiteMode.Strict
                                     }));
        return this;
    }

    public Response SetHeader(string name, StringValues values)
    {
        // A second call with the same name replaces the earlier values instead of adding to them.
        _headers[name] = values;
        return this;
    }

    public int StatusCode => _statusCode;

    public Response SetStatusCode(HttpStatusCode code)
    {
        return SetStatusCode((int)code);
    }

    public Response SetStatusCode(int code)
    {
        _statusCode = code;
        return this;
    }

    public override Task ExecuteResultAsync(ActionContext context)
    {
        var http = context.HttpContext;
        var response = http.Response;
        // Once the response has started, headers, status and cookies can no longer be changed, so
        // the whole result is skipped.
        if (response.HasStarted)
        {
            return Task.CompletedTask;
        }

        var isHttps = http.Request.IsHttps;

        foreach (var (name, values) in _headers)
        {
            response.Headers[name] = values;
        }

        response.StatusCode = _statusCode;

        foreach (var (name, value, options) in _cookies)
        {
            // Secure follows this request's scheme, so over plain HTTP the browser still returns
            // the cookie.
            options.Secure = isHttps;

            response.Cookies.Append(name, value, options);
        }
        return Task.CompletedTask;
    }

    public sealed override void ExecuteResult(ActionContext context)
    {
        // Only asynchronous execution is supported, and sealing keeps subclasses from restoring a
        // synchronous path.
        throw new NotSupportedException();
    }

    public Task ExecuteNoActionAsync(HttpContext context)
    {
        // An empty route and action descriptor suffice because ExecuteResultAsync here reads only
        // the HttpContext.
        var controllerContext = new ActionContext(context, new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Abstractions.ActionDescriptor());
        return ExecuteResultAsync(controllerContext);
    }
}
