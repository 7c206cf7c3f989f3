/*
 * Turns exceptions escaping the rest of the pipeline into JSON error responses. Known client-error
 * types map to 400, to 404 or to the exception's own status code, and are logged at debug level.
 * Any other exception is logged as an error with selected request details and a fresh error token.
 * The client then gets a 500 whose message carries the same token, so the two can be matched. No
 * response is written if the request was aborted or the response has already started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Seq.Api.Model.Shared;
using Seq.Engine;
using Serilog;

namespace Seq.Web.Middleware
{
    class UnhandledExceptionLoggingMiddleware
    {
        /// <summary>
        /// Only these headers, matched case-insensitively, are copied into error logs.
        /// </summary>
        static readonly HashSet<string> LoggableHeaders = new HashSet<string>(new HashSet<string>{
            "Content-Type",
            "Content-Length",
            "User-Agent"
        }, StringComparer.OrdinalIgnoreCase);
        static readonly ILogger Log = Serilog.Log.ForContext<UnhandledExceptionLoggingMiddleware>();
        /// <summary>
        /// This is used only for unhandled errors, where the status is always logged as 500 to
        /// match the response written.
        /// </summary>
        const string MessageTemplate = "HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms";

        readonly RequestDelegate _next;

        public UnhandledExceptionLoggingMiddleware(RequestDelegate next)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        public async Task Invoke(HttpContext httpContext)
        {
            if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));

            // Timing starts before the pipeline runs, so the logged elapsed time covers all later
            // middleware.
            var start = Stopwatch.GetTimestamp();
            // A token is generated for every request but only appears in output when an unhandled
            // exception is logged.
            var errorToken = Guid.NewGuid();
            try
            {
                await _next(httpContext);
            }
            catch (BadRequestException ex)
            {
                await ClientErrorResponse(httpContext, ex.Message, ex.StatusCode);
            }
            catch (SeqUserException ex)
            {
                await ClientErrorResponse(httpContext, ex.Message, HttpStatusCode.BadRequest);
            }
            catch (NotFoundException ex)
            {
                await ClientErrorResponse(httpContext, ex.Message, HttpStatusCode.NotFound);
            }
            catch (RegexMatchTimeoutException)
            {
                await ClientErrorResponse(httpContext, "The pattern provided for a `LIKE` clause or regular expression cannot be executed without consuming excessive server resources.", HttpStatusCode.BadRequest);
            }
            catch (Exception ex) when (LogUnhandledException(httpContext, GetElapsedMilliseconds(start, Stopwatch.GetTimestamp()), ex, errorToken))
            {
                // The "n" format prints the GUID as 32 hex digits without hyphens, matching the
                // ErrorToken log property.
                await ErrorResponse(httpContext, $"An unhandled error occurred while serving the request (token: {errorToken:n}).", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Client errors are logged at debug level, not error level, and are answered with the
        /// exception's own message.
        /// </summary>
        static Task ClientErrorResponse(HttpContext httpContext, string message, HttpStatusCode statusCode)
        {
            Log.Debug("Bad request for {RequestPath}: {Message}", httpContext.Request.Path.ToString(), message);
            return ErrorResponse(httpContext, message, statusCode);
        }

        static bool LogUnhandledException(HttpContext httpContext, double elapsedMs, Exception ex, Guid errorToken)
        {
            LogForErrorContext(httpContext)
                .ForContext("ErrorToken", errorToken.ToString("n"))
                .Error(ex, MessageTemplate, httpContext.Request.Method, httpContext.Request.Path.ToString(), 500, elapsedMs);
            return true;
        }

        static Serilog.ILogger LogForErrorContext(HttpContext httpContext)
        {
            var request = httpContext.Request;
            
            // StringValues.ToString joins a multi-valued header with commas, so each logged header
            // is a single string.
            var headers = request.Headers.Where(h => LoggableHeaders.Contains(h.Key)).ToDictionary(h => h.Key, h => h.Value.ToString());
            var logger = Log.ForContext("RequestHeaders", headers, true)
                .ForContext("RequestHost", request.Host)
                .ForContext("RequestProtocol", request.Protocol);
        
            return logger;
        }

        static async Task ErrorResponse(HttpContext context, string message, HttpStatusCode statusCode)
        {
            Activity.Current?.AddTag("ErrorResponse", message);

            // If the request was (or is now) cancelled, the response cannot be completed
            // in a timely manner, so don't attempt to write out a response at all.
            if (context.RequestAborted.IsCancellationRequested)
                return;

            var response = context.Response;
            // Once headers have been sent the status cannot change, so a response that has already
            // started is left alone.
            if (response.HasStarted)
                return;
            
            response.StatusCode = (int) statusCode;
            // Clearing the headers drops any that the failed handler had set before the error body
            // is written.
            response.Headers.Clear();
            response.ContentType = "application/json";

            // The writer wraps the response body directly; FlushAsync pushes the serialized JSON
            // out before the writer is disposed.
            await using var writer = new StreamWriter(response.Body);
            var errorPart = new ErrorPart {Error = message};
            JsonSerializer.CreateDefault().Serialize(writer, errorPart);
            await writer.FlushAsync();
        }

        static double GetElapsedMilliseconds(long start, long stop)
        {
            // Converts Stopwatch ticks to milliseconds: 5,000 ticks at a frequency of 10,000,000
            // per second gives 0.5 ms.
            return (stop - start) * 1000 / (double)Stopwatch.Frequency;
        }
    }
}
