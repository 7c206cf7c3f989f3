/*
 * Lets a callback stream a 200 body with the given content type. With a null callback, only the
 * base status, headers, cookies and the content type are sent.
 */
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Server.Web;

public class DynamicContentResponse : Response
{
	readonly string _contentType;
	readonly Func<Stream, Task>? _contents;

	public DynamicContentResponse(string contentType, Func<Stream, Task>? contents) : base(HttpStatusCode.OK)
	{
		_contentType = contentType;
		_contents = contents;
	}

	public override async Task ExecuteResultAsync(ActionContext context)
	{
		await base.ExecuteResultAsync(context);

		var response = context.HttpContext.Response;
		response.ContentType = _contentType;

		if (_contents != null)
			await _contents(response.Body);
	}
}
