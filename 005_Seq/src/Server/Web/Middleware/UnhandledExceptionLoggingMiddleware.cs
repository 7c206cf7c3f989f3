/*
 * Helpers for recording and answering failed requests. They log an exception as a 500 with a
 * request summary and an error token, and they write a JSON error body while the response can
 * still be changed. A further helper converts Stopwatch timestamps to milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using Seq.Api.Model.Shared;

namespace Seq.Server.Web.Middleware
{
    class UnhandledExceptionLoggingMiddleware
    {
        const string MessageTemplate = "HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms";

        /// <summary>
        /// Only these headers, matched case-insensitively, are copied into error events; all others
        /// are left out.
        /// </summary>
        static readonly HashSet<string> LoggableHeaders = new HashSet<string>(new[] { "Content-Type", "Content-Length", "User-Agent" }, StringComparer.OrdinalIgnoreCase);
        static readonly ILogger Log = Serilog.Log.ForContext<UnhandledExceptionLoggingMiddleware>();

        readonly RequestDelegate _next;

        public UnhandledExceptionLoggingMiddleware(RequestDelegate next)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        static bool LogUnhandledException(HttpContext httpContext, double elapsedMs, Exception ex, Guid errorToken)
        {
            var log = LogForErrorContext(httpContext)
                .ForContext("ErrorToken", errorToken.ToString("n"));

            log.Error(ex, MessageTemplate, httpContext.Request.Method, httpContext.Request.Path.ToString(), 500, elapsedMs);


            return true; // Never caught, because `LogForErrorContext()` has side-effects.
        }

        static ILogger LogForErrorContext(HttpContext httpContext)
        {
            var request = httpContext.Request;

            var headers = request.Headers
                .Where(h => LoggableHeaders.Contains(h.Key))
                .ToDictionary(h => h.Key, h => h.Value.ToString());

            var result = Log
                .ForContext("RequestHeaders", headers, destructureObjects: true)
                .ForContext("RequestHost", request.Host)
                .ForContext("RequestProtocol", request.Protocol);

            return result;
        }

        static async Task ErrorResponse(HttpContext context, string message, HttpStatusCode statusCode)
        {
            // The message is tagged on the current Activity even when the response can no longer
            // be written.
            Activity.Current?.AddTag("ErrorResponse", message);

            if (context.RequestAborted.IsCancellationRequested)
                return;

            var response = context.Response;

            // Once headers have been sent the status and body can't be changed, so nothing is
            // written.
            if (response.HasStarted)
                return;

            response.StatusCode = (int)statusCode;
            // Clears headers already set by earlier code before the JSON error body replaces the
            // response.
            response.Headers.Clear();
            response.ContentType = "application/json";

            await using var writer = new StreamWriter(response.Body);

            var result = new ErrorPart
            {
                Error = message
            };

            JsonSerializer.CreateDefault().Serialize(writer, result);

            await writer.FlushAsync();
        }

        static double GetElapsedMilliseconds(long start, long stop)
        {
            // Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per
            // second, a difference of 25,000 ticks gives 2.5 ms.
            return (stop - start) * 1000.0 / Stopwatch.Frequency;
        }
    }
}
