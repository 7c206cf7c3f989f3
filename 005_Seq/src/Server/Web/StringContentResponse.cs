/*
 * Writes a string body as UTF-8 without a byte order mark under the given content type, after the
 * base applies status, headers and cookies.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Server.Web;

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

		// leaveOpen is true so that disposing the writer does not close the response body.
		await using var writer = new StreamWriter(response.Body, UTF8NoBomEncoding, 1024, true);
		await writer.WriteAsync(_contents);
		await writer.FlushAsync();
	}
}
