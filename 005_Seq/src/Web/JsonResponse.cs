/*
 * Serializes a payload as JSON with the given serializer, media type and status code, optionally
 * indented by two spaces. If the response has already started once the base result has run,
 * nothing is written.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Seq.Web;

public class JsonResponse : Response
{
    readonly JsonSerializer _serializer;
    readonly object? _payload;
    readonly bool _pretty;
    readonly string _mediaType;

    public JsonResponse(JsonSerializer serializer, object? payload, bool pretty = false, HttpStatusCode statusCode = HttpStatusCode.OK, string mediaType = "application/json") :
        base(statusCode)
    {
        _serializer = serializer;
        _payload = payload;
        _pretty = pretty;
        _mediaType = mediaType;
    }

    public override async Task ExecuteResultAsync(ActionContext context)
    {
        // Satisfies security analysis.
        await base.ExecuteResultAsync(context);

        HttpResponse response = context.HttpContext.Response;

        // If cancellation processing hit us between setting headers and reaching here, bail out without
        // attempting to write content.
        if (response.HasStarted) return;

        // The charset is appended to the media type, giving for example "application/json;
        // charset=utf-8", to match the UTF-8 encoding used by the writer.
        response.ContentType = _mediaType + "; charset=utf-8";
        // leaveOpen keeps the response body open when the writer is disposed. Disposing the
        // JsonTextWriter flushes its buffered text into the body before the explicit FlushAsync.
        using (var writer = new JsonTextWriter(new StreamWriter(response.Body, UTF8NoBomEncoding, 1024, leaveOpen: true)))
        {
            if (_pretty)
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;
            }

            // A null payload is written as the JSON literal null.
            _serializer.Serialize(writer, _payload);
        }

        await response.Body.FlushAsync();
    }
}
