/*
 * Sends a fixed byte array as a 200 body with the given content type, written and flushed after
 * the base Response has applied its status, headers and cookies.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Server.Web;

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
