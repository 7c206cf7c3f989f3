/*
 * Base class for the server's MVC controllers. It builds Response objects (JSON, content,
 * redirects, errors) with one shared Newtonsoft serializer and parses query strings and the Accept
 * header. It reads the current user and principal from HttpContext, checks permissions through the
 * injected PrincipalSecurityStore and validates document ids. It also produces the post-login
 * bounce page that stores the CSRF token and sets the auth cookie. The document session is
 * injected lazily and created only when DocumentSession is first read.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Security.Principal;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Seq.Api.Model.Shared;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Engine.Structured;
using Seq.Engine.Util;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Security;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.OpenIdConnect;
using Seq.Server.Web.Security;
using Seq.Util.Cryptography;
using Seq.Util.Web;

namespace Seq.Server.Web;

abstract class SeqAspNetCoreController : Controller
{
    public required Lazy<DocumentSession> LazyDocumentSession { protected get; set; }
    public required PrincipalSecurityStore PermissionsCache { protected get; set; }

    protected internal DocumentSession DocumentSession => LazyDocumentSession.Value;
    protected JsonSerializer Serializer => _serializer;

    /// <summary>
    /// Deserializes the whole request body with the shared serializer. An empty body or a literal
    /// JSON null yields null from Deserialize and becomes a BadRequestException, so callers never
    /// actually receive null.
    /// </summary>
    protected T? ReadBody<T>() where T : class
    {
        var body = _serializer.Deserialize<T>(new JsonTextReader(new StreamReader(Request.Body)));
        if (body == null)
            throw new BadRequestException("The body of the request should contain a JSON object.");

        return body;
    }

    /// <summary>
    /// Used by AcceptedApiVersion when no Accept header names a version.
    /// </summary>
    const int LatestApiVersion = 13;

    static readonly JsonSerializer _serializer = CreateSerializer();

    protected static readonly Encoding Utf8NoBomEncoding = new UTF8Encoding(false);

    /// <summary>
    /// Enums are written as strings and decimals through PreciseDecimalWriteConverter.
    /// DateParseHandling.None keeps date-like strings as strings instead of converting them to
    /// DateTime. FloatParseHandling.Decimal reads numbers such as 0.1 as decimal rather than
    /// double, avoiding binary rounding.
    /// </summary>
    static JsonSerializer CreateSerializer()
    {
        return JsonSerializer
            .Create(new JsonSerializerSettings
            {
                Converters =
                {
                    new StringEnumConverter(),
                    new PreciseDecimalWriteConverter()
                },
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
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
        return new RedirectResponse(redirectTo, false);
    }

    /// <summary>
    /// The body is an ErrorPart serialized as {"Error": message}. BadRequest, NotFound and
    /// SeqApiControllerAttribute all build their errors here.
    /// </summary>
    protected internal static Response Error(HttpStatusCode statusCode, string message)
    {
        var response = Json(new ErrorPart { Error = message }).SetStatusCode((int)statusCode);
        return response;
    }

    protected static Response BadRequest(string message)
    {
        return Error(HttpStatusCode.BadRequest, message);
    }

    protected Response NotFound()
    {
        return Error(HttpStatusCode.NotFound, $"The resource `{Request.Path}` was not found on this server.");
    }

    [Obsolete("Throw BadRequestException(..., HttpStatusCode.Forbidden) instead, so that auditing is triggered.", true)]
    protected static Response Forbidden(string? error = null)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Hides Controller.User, so inside derived controllers User means the Seq user (null when none
    /// is set), while the claims principal must be read from HttpContext.User.
    /// </summary>
    public User? User => TryGetCurrentUser(out var user) ? user : null;

    protected bool TryGetCurrentUser([NotNullWhen(true)] out User? user)
    {
        return HttpContext.TryGetCurrentUser(out user);
    }

    protected ISeqPrincipal CurrentPrincipal => HttpContext.GetCurrentPrincipal();

    protected bool CurrentPrincipalHasPermission(Permission permission)
    {
        return PermissionsCache.HasPermission(CurrentPrincipal, permission);
    }

    protected void SetCurrentUser(User? user)
    {
        HttpContext.SetCurrentUser(user);
    }

    /// <summary>
    /// Traced cases: ?x gives one empty value, and "?x=" does not occur in the query string, so it
    /// returns true. ?x= returns false. ?x=TRUE and ?x=x return true. ?x=1, an absent x and a
    /// repeated x all return false.
    /// </summary>
    protected bool DefaultedBoolQuery(string queryParameterName)
    {
        var queryParameters = Request.Query[queryParameterName];
        if (queryParameters.Count != 1)
            return false;

        var value = queryParameters[0]!;
        if (value == "" &&
            Request.QueryString.Value != null &&
            (Request.QueryString.Value.Contains("&" + queryParameterName + "=") || Request.QueryString.Value.Contains("?" + queryParameterName + "=")))
        {
            return false;
        }

        return "true".Equals(value, StringComparison.OrdinalIgnoreCase) || value == "" || value == queryParameterName;
    }

    /// <summary>
    /// A missing or repeated parameter gives null, as does a blank value. Otherwise the value is
    /// trimmed, so "  abc " becomes "abc".
    /// </summary>
    protected string? NormalizedStringQuery(string queryParameterName)
    {
        var queryParameters = Request.Query[queryParameterName];
        if (queryParameters.Count != 1)
            return null;
        
        var value = queryParameters[0];
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// The value is parsed with the current culture. A value without an offset is taken as UTC, and
    /// any offset is converted, so the result is always UTC. Unparseable text makes DateTime.Parse
    /// throw FormatException.
    /// </summary>
    protected DateTime? OptionalDateTimeQuery(string queryParameterName)
    {
        var value = NormalizedStringQuery(queryParameterName);
        return value != null ? DateTime.Parse(value, null,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : null;
    }

    protected int AcceptedApiVersion
    {
        get
        {
            // HTTP content negotiation doesn't really support "greater than or equal" queries,
            // so we have to take everything that's explicitly specified and choose the largest:

            int? chosen = null;
            // Each Accept header value is tested as one string. For example, values ending v3 and
            // v7+json give 7, and no versioned value gives LatestApiVersion.
            foreach (var header in Request.Headers[HeaderNames.Accept])
            {
                if (header == null || !TryParseApiVersionMediaTypeHeader(header, out var found))
                    continue;

                if (chosen == null || chosen.Value < found)
                    chosen = found;
            }

            return chosen ?? LatestApiVersion;
        }
    }

    /// <summary>
    /// Galvavo headers carry the version between the prefix and an optional '+' suffix.
    /// "application/vnd.galvavo.seq.v12+json" takes the digits "12" and returns 12. A non-numeric
    /// version such as "vx" returns false with found null.
    /// </summary>
    public static bool TryParseApiVersionMediaTypeHeader(string header, [NotNullWhen(true)] out int? found)
    {
        // Anything with the continuous prefix is version 1:

        const string ContinuousPrefix = "application/vnd.ixdetec.seq.";
        const string GalvavoPrefix = "application/vnd.galvavo.seq.v";

        if (header.StartsWith(ContinuousPrefix, StringComparison.Ordinal))
        {
            found = 1;
            return true;
        }

        if (header.StartsWith(GalvavoPrefix, StringComparison.Ordinal))
        {
            var end = header.Contains('+') ? header.IndexOf('+') : header.Length;
            var digits = header.Substring(GalvavoPrefix.Length, end - GalvavoPrefix.Length);
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var version))
            {
                found = version;
                return true;
            }
        }

        found = null;
        return false;
    }
    
    /// <summary>
    /// Returns the principal's view filter expression only when one is applied and non-blank; null
    /// means no restriction.
    /// </summary>
    protected string? RestrictIdQuery()
    {
        if (PermissionsCache.IsViewFilterApplied(CurrentPrincipal, out var descriptiveFilter) &&
            !string.IsNullOrWhiteSpace(descriptiveFilter?.Filter))
        {
            return descriptiveFilter.Filter;
        }

        return null;
    }
    
    protected Uri GetApplicationBaseUrl()
    {
        return GetApplicationBaseUrl(Request);
    }
    
    /// <summary>
    /// Keeps the request's scheme, host and effective port, and appends "/" to PathBase. A PathBase
    /// of "/seq" therefore yields a base ending "/seq/", under which relative URLs resolve.
    /// </summary>
    public static Uri GetApplicationBaseUrl(HttpRequest request)
    {
        // base URL of the application, that can be used to compute other URLs

        var builder = new UriBuilder(request.Scheme, request.Host.Host, request.GetEffectiveCallingPort(), request.PathBase + "/");
        return builder.Uri;
    }
    
    protected static string? Normalize(string? valueOrWhitespace)
    {
        return !string.IsNullOrWhiteSpace(valueOrWhitespace) ? valueOrWhitespace.Trim() : null;
    }

    /// <summary>
    /// A null list becomes an empty one. Blank or null entries are dropped and the rest are
    /// trimmed, keeping their order.
    /// </summary>
    protected static List<string> Normalize(List<string>? valueOrNull)
    {
        var items = valueOrNull ?? new List<string>();
        return items.Select(Normalize).Where(e => e != null).Cast<string>().ToList();
    }

    /// <summary>
    /// The prefix comes from the type name with spaces removed and lowercased: "API key" expects
    /// ids starting "apikey-".
    /// </summary>
    protected static string RequireId(string type, string value)
    {
        return RequireId(type, $"{type.Replace(" ", "").ToLowerInvariant()}-", value);
    }

    /// <summary>
    /// The type name is split into words for the error message; the prefix comes from
    /// MetastoreDocument.
    /// </summary>
    protected static string RequireId<TDocument>(string value)
    {
        return RequireId(Language.WordsFromCamelCase(typeof(TDocument).Name), MetastoreDocument.GetIdPrefix<TDocument>(), value);
    }

    /// <summary>
    /// The prefix test is ordinal and case-sensitive and runs on the trimmed value, which is also
    /// what is returned: " apikey-12 " returns "apikey-12".
    /// </summary>
    static string RequireId(string type, string tag, string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || !trimmed.StartsWith(tag, StringComparison.Ordinal))
        {
            throw new BadRequestException($"A valid {type} id is required.");
        }

        return trimmed;
    }

    /// <summary>
    /// Only GET responses are changed, and only before headers are sent, since headers can't be
    /// altered after the response starts. Expires is set to a day in the past in RFC 1123 form.
    /// </summary>
    protected void SetNoCache(HttpContext context)
    {
        if (Request.Method != "GET" || Response.HasStarted)
            return;

        context.Response.Headers["Expires"] = DateTime.UtcNow.AddDays(-1).ToString("R");
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.Headers["Pragma"] = "no-cache";
        context.Response.Headers.Remove("ETag");
        context.Response.Headers.Remove("Last-Modified");
    }

    /// <summary>
    /// The check is created before mutator runs and completed after it returns, with the same
    /// target. If mutator throws, Complete is never called.
    /// </summary>
    protected void InvokeWithPrivilegeEscalationCheck(EscalationPoint operation, ISeqPrincipal target, Action mutator)
    {
        var check = new PrivilegeEscalationCheck(PermissionsCache, CurrentPrincipal, DocumentSession, operation, target);
        mutator();
        check.Complete(target);
    }
    
    /// <summary>
    /// The auth cookie expires together with the session. The page itself is never cached.
    /// </summary>
    protected static Response PostLoginRedirect(SessionList sessionList, AuthSession session, string sessionToken, Uri nextStop)
    {
        return
            Content(
                    "text/html; charset=utf-8",
                    MakeRedirectBouncePage(nextStop, session.CsrfToken, sessionList.CsrfTokenLocalStorageName))
                .SetHeader("Cache-Control", "no-cache, no-store, must-revalidate")
                .SetCookie(sessionList.AuthCookieName, sessionToken, session.ExpiresAtUtc);
    }

    /// <summary>
    /// The Content-Security-Policy allows only the inline script carrying this fresh nonce and
    /// forbids every other source. Each value placed into the script is encoded as a JavaScript
    /// string literal.
    /// </summary>
    static string MakeRedirectBouncePage(Uri nextStop, string csrfToken, string csrfTokenLocalStorageName)
    {
        var scriptIdentifier = Nonce.Generate(40);
        return
            $@"<!DOCTYPE html>
<html>
    <head>
        <meta http-equiv=""Content-Security-Policy"" content=""script-src 'nonce-{scriptIdentifier}'; default-src 'none'"" />
        <title>Seq</title>
    </head>
    <body>
        Please wait&hellip;
        <script nonce=""{scriptIdentifier}"">
            localStorage.setItem({JavaScriptSyntax.EncodeUntrustedJavaScriptString(csrfTokenLocalStorageName)}, {JavaScriptSyntax.EncodeUntrustedJavaScriptString(csrfToken)});
            window.location.href = {JavaScriptSyntax.EncodeUntrustedJavaScriptString(nextStop.ToString())};
        </script>
    </body>
</html>";
    }
}
