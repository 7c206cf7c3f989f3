/*
 * Sends a string body with the given content type and status 200. The text is encoded with the
 * base's UTF8NoBomEncoding through a StreamWriter with a 1024-character buffer.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Web
{
    public class StringContentResponse : Response
    {
        readonly string _contentType;
        readonly string _contents;

        public StringContentResponse(string contentType, string contents) : base(HttpStatusCode.OK)
        {
            _contentType = contentType;
            _contents = contents;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            await base.ExecuteResultAsync(context);
            var response = context.HttpContext.Response;
            response.ContentType = _contentType;
            // The final true leaves the response body open when the writer is disposed. FlushAsync
            // pushes the buffered text out before the method returns.
            await using var writer = new StreamWriter(response.Body, UTF8NoBomEncoding, 1024, true);
            await writer.WriteAsync(_contents);
            await writer.FlushAsync();
        }
    }
}
