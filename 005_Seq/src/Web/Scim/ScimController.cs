/*
 * Base for SCIM endpoints. Before each action it checks the system settings and that the caller is
 * an API key, then gives derived controllers helpers to write SCIM JSON, read a request body into
 * a typed object and parse integer query parameters. Settings are read through the lazy wrapper on
 * every action, so a change to the SCIM or authentication switches applies from the next request.
 * Body and query problems surface as ScimException with a 400 status and a SCIM error type such as
 * invalidSyntax or invalidValue.
 */
using System.Globalization;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Serilog;

namespace Seq.Web.Scim;

[ScimExceptionFilter]
abstract class ScimController : SeqAspNetCoreController, IEntityResourceControllerDependencies
{
    protected ScimController(Lazy<Features.Settings.SystemSettings> settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // GetType() returns the runtime type, so log events carry the concrete derived controller
        // as their source context.
        Log = Serilog.Log.ForContext(GetType());
    }

    public required Autofac.IComponentContext ComponentContext { get; set; }

    public required Features.Audit.IAuditLog AuditLog { get; set; }

    protected Lazy<Features.Settings.SystemSettings> Settings { get; }

    protected ILogger Log { get; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Both SCIM and authentication must be on. Otherwise the request gets a 404 with a
        // not-found message, not an authorization error.
        if (!Settings.Value.Current.ScimEnabled || !Settings.Value.Current.IsAuthenticationEnabled)
        {
            context.Result = ScimResponse.Error(
                HttpStatusCode.NotFound, null,
                $"The resource `{Request.Path}` was not found on this server.");
            return;
        }

        // The RFCs expect an OAuth bearer token here; the API key is already a bearer token.
        if (CurrentPrincipal is not Seq.Data.Inputs.ApiKey)
        {
            // Any principal other than an API key is refused with 401, and the response carries a
            // bearer challenge header.
            context.Result = ScimResponse
                .Error(HttpStatusCode.Unauthorized, null,
                    "SCIM requests must be authenticated with a Seq API key supplied as a bearer token.")
                .SetHeader("WWW-Authenticate", "Bearer realm=\"Seq\"");
            return;
        }

        // Only requests that pass both checks reach the base filter logic.
        base.OnActionExecuting(context);
    }

    protected static JsonResponse ScimJson(object payload) => ScimResponse.Json(payload);

    protected async Task<T> ReadScimBodyAsync<T>()
        where T : class
    {
        var stream = await ReadBufferedBodyAsync();
        try
        {
            var value = ScimJsonSerializer.Instance.Deserialize<T>(
                new JsonTextReader(new StreamReader(stream)));
            // Deserialize returns null for a JSON null literal, which is also reported as invalid
            // syntax.
            return value ?? throw new ScimException(
                HttpStatusCode.BadRequest, "invalidSyntax", "The body of the request should contain a JSON object.");
        }
        catch (JsonException ex)
        {
            throw new ScimException(
                HttpStatusCode.BadRequest, "invalidSyntax", "The body of the request could not be parsed.", ex);
        }
    }

    protected int? IntQuery(string queryParameterName)
    {
        var value = NormalizedStringQuery(queryParameterName);
        if (value == null)
            return null;

        // Invariant culture with NumberStyles.Integer accepts an optional sign and surrounding
        // whitespace, so " -5 " gives -5. A value such as "1.5", or one beyond int range such as
        // "3000000000", fails and becomes a 400 invalidValue.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            throw new ScimException(
                HttpStatusCode.BadRequest, "invalidValue", $"The query parameter `{queryParameterName}` must be an integer.");

        return parsed;
    }
}
