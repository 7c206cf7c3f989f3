using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Seq.Api.Model.Shared;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Engine.Structured;
using Seq.Features.Audit;
using Seq.Features.Flags;
using Seq.Features.Security;
using Seq.Features.Users;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Util.Cryptography;
using Seq.Util.Web;
using Seq.Web.Security;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Seq.Web;

/// <summary>
/// Base controller for the web API. It provides body buffering, JSON replies shared by all actions,
/// query helpers and API-version negotiation.
/// </summary>
abstract class SeqAspNetCoreController : Controller
{
    protected static readonly Encoding Utf8NoBomEncoding = new UTF8Encoding(false);

    protected internal DocumentSession DocumentSession => LazyDocumentSession.Value;

    protected JsonSerializer Serializer => _serializer;

    static readonly JsonSerializer _serializer = CreateSerializer();
    /// <summary>
    /// The writer pauses once 64 KiB are waiting unread in the pipe, which limits how much of the
    /// body is held in memory at once.
    /// </summary>
    static readonly PipeOptions BufferedBodyOptions = new PipeOptions(pauseWriterThreshold: 64 * 1024 /* 64 KiB */);

    public required Lazy<DocumentSession> LazyDocumentSession { protected get; set; }
    public required PrincipalSecurityStore PermissionsCache { protected get; set; }

    /// <summary>
    /// Returns the read side of a pipe that the request body is copied into while the caller
    /// reads it; an error in the copy, such as the body exceeding its size limit, is thrown to the
    /// reader. When maximumLength is given, the server's body size limit can only be lowered by it,
    /// never raised. For example, a server limit of 30 MB and a cap of 10 MB gives 10 MB. The limit
    /// cannot be changed once the body has started being read, which is why IsReadOnly is checked.
    /// </summary>
    protected Task<Stream> ReadBufferedBodyAsync(long? maximumLength = null)
    {
        if (maximumLength != null)
        {
            var cap = HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (cap?.IsReadOnly == false)
            {
                cap.MaxRequestBodySize = Math.Min(maximumLength.Value, cap.MaxRequestBodySize ?? long.MaxValue);
            }
        }

        var body = CreateBufferedBody(out var writer);
        // Once the response starts the read side is done with, and the copy stops at its next
        // write, so that it never reads the request body while the server drains what is left.
        var copy = CopyBodyAsync(writer);
        HttpContext.Response.OnStarting(() =>
        {
            body.Dispose();
            return copy;
        });
        return Task.FromResult(body);
    }

    async Task CopyBodyAsync(PipeWriter writer)
    {
        Exception? error = null;
        try
        {
            await Request.BodyReader.CopyToAsync(writer, HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            // A body over its size limit reaches the reader as the same client error wherever it
            // is read.
            error = ex is BadHttpRequestException { StatusCode: 413 } ? new BadRequestException(ex.Message, HttpStatusCode.RequestEntityTooLarge) : ex;
        }
        finally
        {
            // The writer is always completed, even if the copy fails, so the reader sees the end
            // of the data, or the copy's error, instead of waiting forever.
            await writer.CompleteAsync(error);
        }
    }

    /// <summary>
    /// The stream is disposed along with the HTTP response, so callers must not keep it after the
    /// request ends.
    /// </summary>
    protected Stream CreateBufferedBody(out PipeWriter writer)
    {
        var pipe = new Pipe(BufferedBodyOptions);
        writer = pipe.Writer;

        var body = pipe.Reader.AsStream(leaveOpen: false);
        HttpContext.Response.RegisterForDispose(body);

        return body;
    }

    /// <summary>
    /// A literal JSON `null` body, or an empty body, deserializes to null and is rejected like
    /// malformed JSON. Both cases give a 400 reply instead of an unhandled exception.
    /// </summary>
    protected async Task<T> ReadBodyAsync<T>() where T : class
    {
        var body = await ReadBufferedBodyAsync();

        try
        {
            var buffered = _serializer.Deserialize<T>(new JsonTextReader(new StreamReader(body)));
            if (buffered == null)
            {
                throw new BadRequestException("The body of the request should contain a JSON object.", HttpStatusCode.BadRequest);
            }

            return buffered;
        }
        catch (JsonException je)
        {
            throw new BadRequestException($"The body of the request could not be parsed as a `{typeof(T).Name}`: {je.Message}", HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// One serializer is shared by every controller and is used to read bodies and write JSON
    /// replies. Enums are written as strings.
    /// </summary>
    static JsonSerializer CreateSerializer()
    {
        return JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter(), new PreciseDecimalWriteConverter() },

            // Until everything deserializes/serializes consistently, be safe...
            DateParseHandling = DateParseHandling.None, // Always use DateTime.Parse(..., DateTimeStyles.RoundtripKind), for all input formats
            FloatParseHandling = FloatParseHandling.Decimal // Otherwise we can go fewer -> more sig.figs. and so round-tripping signatures doesn't work
        });
    }

    protected static JsonResponse Json(object payload, bool pretty = false)
    {
        return Json(_serializer, payload, pretty);
    }

    protected static JsonResponse Json(JsonSerializer serializer, object payload, bool pretty = false)
    {
        return new JsonResponse(serializer, payload, pretty);
    }

    protected static StringContentResponse Content(string contentType, string content)
    {
        return new StringContentResponse(contentType, content);
    }

    protected static DynamicContentResponse Content(string contentType, Func<Stream, Task> content)
    {
        return new DynamicContentResponse(contentType, content);
    }

    protected static Response Ok()
    {
        return new Response(HttpStatusCode.OK);
    }

    protected static Response Redirect(string redirectTo)
    {
        return new RedirectResponse(redirectTo);
    }

    /// <summary>
    /// Every error reply is a JSON object whose `error` field holds the message. The status code
    /// can be anything passed in.
    /// </summary>
    protected internal static Response Error(HttpStatusCode statusCode, string message)
    {
        return Json(new ErrorPart { Error = message }).SetStatusCode((int)statusCode);
    }

    protected static Response BadRequest(string message)
    {
        return Error(HttpStatusCode.BadRequest, message);
    }

    /// <summary>
    /// The message includes only the path, not the query string, despite the variable's name.
    /// </summary>
    protected Response NotFound()
    {
        var pathAndQuery = Request.Path;
        return Error(HttpStatusCode.NotFound, $"The resource `{pathAndQuery}` was not found on this server.");
    }

    /// <summary>
    /// Marked as a compile error so that nothing can call it. A forbidden reply has to go through
    /// the exception instead so that the audit runs.
    /// </summary>
    [Obsolete("Throw BadRequestException(..., HttpStatusCode.Forbidden) instead, so that auditing is triggered.", true)]
    protected static Response Forbidden(string? error = null)
    {
        throw new NotSupportedException();
    }

    const int LatestApiVersion = 15;

    public User? User
    {
        get
        {
            return TryGetCurrentUser(out var user) ? user : null;
        }
    }

    protected bool TryGetCurrentUser([NotNullWhen(true)] out User? user)
    {
        return HttpContext.TryGetCurrentUser(out user);
    }

    protected ISeqPrincipal CurrentPrincipal => HttpContext.GetCurrentPrincipal();

    protected bool CurrentPrincipalHasPermission(Permission permission)
    {
        return PermissionsCache.HasPermission(CurrentPrincipal, permission);
    }

    protected void SetCurrentUser(User user)
    {
        HttpContext.SetCurrentUser(user);
    }

    /// <summary>
    /// Rules: a parameter that is missing or repeated counts as false. A bare `?flag` counts as
    /// true. The values `true` (in any case) or the parameter's own name count as true. Anything
    /// else counts as false.
    /// </summary>
    protected bool DefaultedBoolQuery(string queryParameterName)
    {
        var values = Request.Query[queryParameterName];

        if (values.Count != 1)
        {
            return false;
        }

        var value = values[0];
        // An empty value can mean either a bare `flag` or `flag=` with nothing after the `=`. Only
        // the bare form is read as true.
        if (value == "")
        {
            // This scenario arises when the query parameter is specified by doesn't
            // have a value; in that case it reads "true".

            // This one trips us up though:
            //
            // http://localhost/app/api/events/signal?filter=@Has(this)&fromDateUtc=2020-01-23T15:50:58.7189555Z&
            //
            // So we check for an 'unterminated' `&queryParameterName=` in the result of http.Request.QueryString.

            if (Request.QueryString.Value != null)
            {
                if (Request.QueryString.Value.Contains("&" + queryParameterName + "=") ||
                    Request.QueryString.Value.Contains("?" + queryParameterName + "="))
                {
                    return false;
                }
            }
        }

        return "true".Equals(value, StringComparison.OrdinalIgnoreCase) || value == "" || value == queryParameterName;
    }

    /// <summary>
    /// Returns null when the parameter is missing, repeated, empty or only whitespace. Otherwise it
    /// returns the value with surrounding whitespace trimmed.
    /// </summary>
    protected string? NormalizedStringQuery(string queryParameterName)
    {
        var values = Request.Query[queryParameterName];

        if (values.Count != 1)
        {
            return null;
        }

        var value = values[0]!;
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    protected DateTime? OptionalDateTimeQuery(string queryParameterName)
    {
        var value = NormalizedStringQuery(queryParameterName);
        if (value != null)
        {
            // A value with no offset is taken as UTC. A value with an offset is converted to UTC.
            // A value that cannot be parsed throws FormatException.
            return DateTime.Parse(value, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        return null;
    }

    /// <summary>
    /// The highest version found across the Accept values is used. Values that are not versioned
    /// media types are ignored. If none is found, the latest version is assumed.
    /// </summary>
    protected int AcceptedApiVersion
    {
        get
        {
            int? found = null;
            foreach (var header in Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Accept])
            {
                if (header is null || !TryParseApiVersionMediaTypeHeader(header, out var version))
                {
                    continue;
                }
                    
                if (found is {} f && f >= version)
                {
                    continue;
                }

                found = version;
            }

            return found ?? LatestApiVersion;
        }
    }

    public static bool TryParseApiVersionMediaTypeHeader(string header, [NotNullWhen(true)] out int? found)
    {
        if (header.StartsWith("application/vnd.ixdetec.seq.", StringComparison.Ordinal))
        {
            // This prefix always means version 1, whatever follows it.
            found = 1;
            return true;
        }

        if (header.StartsWith("application/vnd.galvavo.seq.v", StringComparison.Ordinal))
        {
            var slice = header.Substring(30, (header.Contains('+') ? header.IndexOf('+') : header.Length) - 30);
            if (int.TryParse(slice, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                found = parsed;
                return true;
            }
        }

        found = null;
        return false;
    }

    /// <summary>
    /// Returns the principal's view filter only when one is applied and is not blank. Otherwise it
    /// returns null, meaning no restriction.
    /// </summary>
    protected string? RestrictIdQuery()
    {
        if (PermissionsCache.IsViewFilterApplied(CurrentPrincipal, out var viewFilter))
        {
            if (!string.IsNullOrWhiteSpace(viewFilter?.Filter))
            {
                return viewFilter.Filter;
            }
        }

        return null;
    }

    protected Uri GetApplicationBaseUrl()
    {
        return GetApplicationBaseUrl(Request);
    }

    /// <summary>
    /// The base URL always ends in `/` so relative paths can be added to it. It uses the port the
    /// client called, from GetEffectiveCallingPort, not necessarily the port the server listens on.
    /// </summary>
    public static Uri GetApplicationBaseUrl(HttpRequest request)
    {
        var url = new UriBuilder(request.Scheme, request.Host.Host, request.GetEffectiveCallingPort(),
            request.PathBase + "/");

        return url.Uri;
    }

    protected static string? Normalize(string? valueOrWhitespace)
    {
        if (string.IsNullOrWhiteSpace(valueOrWhitespace))
            return null;

        return valueOrWhitespace.Trim();
    }

    /// <summary>
    /// Blank entries are dropped and the rest are trimmed. A null list gives an empty list.
    /// </summary>
    protected static List<string?> Normalize(List<string?>? valueOrNull)
    {
        var values = valueOrNull ?? [];
        return values.Select(Normalize).Where(e => e != null).ToList();
    }

    protected static string RequireId(string type, string? value)
    {
        return RequireId(type, type.Replace(" ", "").ToLowerInvariant() + "-", value);
    }

    protected static string RequireId<TDocument>(string? value)
    {
        return RequireId(Seq.Engine.Util.Language.WordsFromCamelCase(typeof(TDocument).Name), MetastoreDocument.GetIdPrefix<TDocument>(), value);
    }

    /// <summary>
    /// An id is accepted only if, after trimming, it starts with the document type's prefix, for
    /// example `apikey-` for "Api Key". Otherwise the request fails with 400.
    /// </summary>
    static string RequireId(string type, string tag, string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || !trimmed.StartsWith(tag, StringComparison.Ordinal))
        {
            throw new BadRequestException("A valid " + type + " id is required.", HttpStatusCode.BadRequest);
        }

        return trimmed;
    }

    /// <summary>
    /// Applies only to GET responses whose headers are not yet sent. Other methods and responses
    /// that have already started are left as they are.
    /// </summary>
    protected void SetNoCache(HttpContext context)
    {
        // For a 304 response (`Response.IsModifiedSince` will respond 304 if `Request.Headers[HeaderNames.IfModifiedSince]` exists):
        //  "The cache may replace all of the stored response's header fields with header fields from
        //   the 304 response except for the Content-Location, Date, ETag, Expires (deprecated),
        //   and Vary header fields"
        // https://httpwg.org/http-core/draft-ietf-httpbis-cache-latest.html#freshen.response
        // Remove the ETag and Last-Modified headers, so this protection cannot be bypassed!

        if (Request.Method != HttpMethods.Get || Response.HasStarted)
        {
            return;
        }

        context.Response.Headers["Expires"] = DateTime.UtcNow.AddDays(-1).ToString("R");
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.Headers["Pragma"] = "no-cache";

        context.Response.Headers.Remove("ETag");
        context.Response.Headers.Remove("Last-Modified");
    }

    /// <summary>
    /// The check is built before the change so it can record the state beforehand. It then compares
    /// that with the target's state afterwards in Complete. If mutator throws, Complete never runs.
    /// </summary>
    protected void InvokeWithPrivilegeEscalationCheck(EscalationPoint operation, ISeqPrincipal target, Action mutator)
    {
        var checker = new PrivilegeEscalationCheck(PermissionsCache, CurrentPrincipal, DocumentSession, operation, target);
        mutator();
        checker.Complete(target);
    }

    protected static Response PostLoginRedirect(SessionList sessionList, AuthSession session, string sessionToken, Uri nextStop)
    {
        return Content("text/html; charset=utf-8",
                MakeRedirectBouncePage(nextStop, session.CsrfToken, sessionList.CsrfTokenLocalStorageName))
            // Ensure that the client honors the no-store directive of the bounce page, which will pin the user
            // to the login page if they hit "back" from the landing page ("Home").
            .SetHeader("Cache-Control", "no-cache, no-store, must-revalidate")
            // Establish the session.
            .SetCookie(sessionList.AuthCookieName, sessionToken, session.ExpiresAtUtc);
    }

    static string MakeRedirectBouncePage(Uri nextStop, string csrfToken, string csrfTokenLocalStorageName)
    {
        // A fresh nonce on every page means that only this inline script is allowed to run under
        // the page's Content-Security-Policy.
        var nonce = Nonce.Generate(40);

        // Browsers will only attach cookies if they are explicitly permitted by a `Set-Cookie` response header, they
        // ignore `data:` / `javascript:` protocol schemes. Encoding is important here to protect the site from XSS:
        // anyone who can get an attacker to call `ChallengePost()` with a URL would otherwise be able to break the site.
        //
        // While extremely tedious, this approach neatly sidesteps issues with common cross-site attacks:
        // - Cross-site scripting (XSS): The client does not execute any user-provided content.
        // - Cross-site request forgery (XSRF/CSRF): All API requests must contain a CSRF token from LocalStorage.
        // - Open redirect: No browser redirects are made, `window.location.href` for a computed resource is one factor vs. a reflectd URL.
        return $$"""
                 <!DOCTYPE html>
                 <html>
                     <head>
                         <meta http-equiv="Content-Security-Policy" content="script-src 'nonce-{{nonce}}'; default-src 'none'" />
                         <title>Seq</title>
                     </head>
                     <body>
                         Please wait&hellip;
                         <script nonce="{{nonce}}">
                             localStorage.setItem({{csrfTokenLocalStorageName.EncodeUntrustedJavaScriptString()}}, {{csrfToken.EncodeUntrustedJavaScriptString()}});
                             window.location.href = {{nextStop.ToString().EncodeUntrustedJavaScriptString()}};
                         </script>
                     </body>
                 </html>
                 """;
    }
}
