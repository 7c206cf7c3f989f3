/*
 * Sends a fixed byte array with a given content type and status 200. The base result runs first.
 * Then the content type is set, the bytes are written through the response's pipe writer, and the
 * writer is flushed so the body is pushed before the method returns.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Web
{
    public class BinaryContentResponse : Response
    {
        readonly string _contentType;
        readonly byte[] _contents;

        public BinaryContentResponse(string contentType, byte[] contents) : base(HttpStatusCode.OK)
        {
            _contentType = contentType;
            _contents = contents;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            await base.ExecuteResultAsync(context);
            var response = context.HttpContext.Response;
            response.ContentType = _contentType;
            await response.BodyWriter.WriteAsync(_contents);
            await response.BodyWriter.FlushAsync();
        }
    }
}
