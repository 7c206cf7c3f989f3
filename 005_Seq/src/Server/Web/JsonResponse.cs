using System.Net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Seq.Server.Web;

public class JsonResponse : Response
{
	readonly JsonSerializer _serializer;
	readonly object? _payload;
	readonly bool _pretty;

	public JsonResponse(JsonSerializer serializer, object? payload, bool pretty = false, HttpStatusCode statusCode = HttpStatusCode.OK) : base(statusCode)
	{
		_serializer = serializer;
		_payload = payload;
		_pretty = pretty;
	}

	public override async Task ExecuteResultAsync(ActionContext context)
	{
		await base.ExecuteResultAsync(context);

		var response = context.HttpContext.Response;

		// Checked again because the base may have returned early without writing anything.
		if (response.HasStarted)
			return;

		// `async` makes reading the response body impossible, so do it synchronously.
		// If the response stream is ever enhanced to support reading, we can de-sync this
		// and stop writing directly to the body.
		response.ContentType = "application/json; charset=utf-8";
		// The writer leaves the body open; disposing it flushes the serialized JSON before the
		// async flush below.
		using (var textWriter = new JsonTextWriter(new StreamWriter(response.Body, UTF8NoBomEncoding, 1024, true)))
		{
			if (_pretty)
			{
				// Pretty output uses two-space indentation.
				textWriter.Formatting = Formatting.Indented;
				textWriter.Indentation = 2;
			}

			_serializer.Serialize(textWriter, _payload);
		}

		await response.Body.FlushAsync();
	}
}
