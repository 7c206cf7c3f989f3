/*
 * Exception that carries the HTTP status for the error response, 400 unless another code is given.
 */
using System.Net;

namespace Seq.Server.Web;

class BadRequestException : Exception
{
	public HttpStatusCode StatusCode { get; }

	public BadRequestException(string message, HttpStatusCode statusCode = HttpStatusCode.BadRequest) : base(message)
	{
		StatusCode = statusCode;
	}
}
