/*
 * Sends a body produced by a caller-supplied callback with a given content type and status 200.
 * The callback receives the raw response stream once the base result has run and the content type
 * is set.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Web
{
    public class DynamicContentResponse : Response
    {
        readonly string _contentType;
        readonly Func<Stream, Task> _contents;

        public DynamicContentResponse(string contentType, Func<Stream, Task> contents) : base(HttpStatusCode.OK)
        {
            _contentType = contentType;
            _contents = contents;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            await base.ExecuteResultAsync(context);
            var response = context.HttpContext.Response;
            response.ContentType = _contentType;
            // A null callback is allowed and leaves the body empty, giving a 200 response that
            // carries only the content type.
            if (_contents is { })
                await _contents(response.Body);
        }
    }
}
