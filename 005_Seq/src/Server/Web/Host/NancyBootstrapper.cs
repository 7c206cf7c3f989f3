/*
 * Hosts the Nancy web stack on an Autofac scope supplied by the caller, giving each request a
 * child "Unit of Work" scope and resolving modules from it by type. ApplicationStartup puts one
 * hook at the front of the before-request pipeline, which tags logging with a request id and then
 * runs in order: HTTPS redirect, ingestion-port restriction, availability check, API key lookup
 * and session authentication. Its results go into the context items. Error and after-request hooks
 * dispose the pushed log context. CORS and HSTS hooks are registered only when configured, and the
 * static UI convention reuses the ingestion-port check.
 */
using System;
using System.Linq;
using Autofac;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.Autofac;
using Nancy.Conventions;
using Nancy.Gzip;
using Seq.Server.Data.Documents.Inputs;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Diagnostics;
using Seq.Server.Features.Inputs;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users;
using Seq.Server.Web.Formats;
using Draritro;
using Serilog;
using Serilog.Context;
using Flare;
using Nancy.Responses;
using Seq.Server.Config;

namespace Seq.Server.Web.Host
{
    class NancyBootstrapper : AutofacNancyBootstrapper
    {
        /// <summary>
        /// Returned by GetApplicationContainer, so every per-request scope is begun from this
        /// scope.
        /// </summary>
        readonly ILifetimeScope _container;
        readonly ServerStatus _serverStatus;
        /// <summary>
        /// Null when no ingestion-only port is configured, which disables
        /// IsForbiddenIngestionPortRequest entirely.
        /// </summary>
        readonly int? _ingestionPort;
        readonly CorsConfiguration _corsConfiguration;
        readonly bool _redirectHttpToHttps;
        /// <summary>
        /// Left null unless HSTS will be enabled; ApplicationStartup registers the header hook only
        /// when it is non-null.
        /// </summary>
        readonly string _hstsHeaderContent;

        public NancyBootstrapper(ILifetimeScope container, ServerStatus serverStatus, SeqApiConfig apiConfig, CorsConfiguration corsConfiguration)
        {
            _container = container;
            _serverStatus = serverStatus;

            _ingestionPort = apiConfig.IngestionPort;
            _redirectHttpToHttps = apiConfig.RedirectHttpToHttps;
            _corsConfiguration = corsConfiguration;

            // For example, HstsMaxAge 3600 with HstsIncludeSubDomains set gives "max-age=3600;
            // includeSubDomains".
            if (apiConfig.WillEnableHsts())
            {
                _hstsHeaderContent = $"max-age={apiConfig.HstsMaxAge}";
                if (apiConfig.HstsIncludeSubDomains)
                {
                    _hstsHeaderContent += "; includeSubDomains";
                }
            }

            if (_ingestionPort.HasValue)
                Log.Information("Port {IngestionPort} is configured to allow event ingestion only", _ingestionPort);

            if (_corsConfiguration.IsCorsEnabled)
            {
                Log.Information("CORS requests from {CorsAllowedOrigins} are allowed on all endpoints", _corsConfiguration.AllowedOrigins);
            }
        }

        protected override ILifetimeScope GetApplicationContainer()
        {
            return _container;
        }

        protected override ILifetimeScope CreateRequestContainer(NancyContext context)
        {
            // The main before-request hook reads this scope back through Items[ContextKey] to
            // resolve the request's document session.
            return ApplicationContainer.BeginLifetimeScope("Unit of Work");
        }

        protected override void ApplicationStartup(ILifetimeScope container, IPipelines pipelines)
        {
            Log.Debug("Bootstrapping Nancy...");

            const string gzippedMimeType = "application/vnd.serilog.clef";

            // Adds the CLEF media type to the compressible types; responses smaller than 2048
            // bytes are not compressed.
            var gzip = new GzipCompressionSettings { MinimumBytes = 2048 };
            gzip.MimeTypes.Add(gzippedMimeType);

            GzipCompression.EnableGzipCompression(pipelines, gzip);

            // Resolved as Lazy so these services are only built when a request first uses them,
            // and the hooks below capture the same instances for the application's lifetime.
            var settings = container.Resolve<System.Lazy<SystemSettings>>();
            var sessionList = container.Resolve<System.Lazy<SessionList>>();
            var licenseStatus = container.Resolve<System.Lazy<LicenseStatusTracker>>();
            var inputApiKeys = container.Resolve<System.Lazy<InputApiKeyCache>>();

            // Placed at the start of the pipeline so it runs before anything else, including the
            // CORS check appended later; returning a response here ends the request.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(nancyContext =>
            {
                var id = Guid.NewGuid();
                // The disposable is kept in Items so PopLogContext can remove the RequestId
                // property later; until then every log event for the request carries it.
                var unpushLogContext = LogContext.PushProperty("RequestId", id);
                nancyContext.Items.Add("LogContext", unpushLogContext);

                Log.Debug("Serving {Method} {RequestUrl}", nancyContext.Request.Method, nancyContext.Request.Url);

                // Trimming lets "/api/events/raw/" match the literal path comparisons below; the
                // root "/" becomes an empty string.
                var path = nancyContext.Request.Url.Path.TrimEnd('/');

                if (IsRedirectedHttpRequest(nancyContext, out var redirectResponse))
                    return redirectResponse;

                if (IsForbiddenIngestionPortRequest(nancyContext, path, out var forbiddenResponse))
                    return forbiddenResponse;

                string notAvailableReason;
                if (!_serverStatus.IsAvailable(out notAvailableReason))
                    return new JsonResponse(new { Error = "Seq is unavailable. " + notAvailableReason }, new JsonNetSerializer()) { StatusCode = HttpStatusCode.ServiceUnavailable };

                if (nancyContext.Request.Url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    licenseStatus.Value.ServingSsl();

                // Lazy, so a session is only opened when the API key lookup or user load below
                // needs one.
                var tx = ((ILifetimeScope)nancyContext.Items[ContextKey])
                    .Resolve<System.Lazy<IDocumentSession>>();

                Seq.Server.Data.Documents.Inputs.ApiKey inputApiKey = null;
                var apiKeyToken = GetApiKeyToken(nancyContext);
                if (apiKeyToken != null)
                {
                    // A cache miss loads every ApiKey document and scans for an exact token match;
                    // a match is added to the cache, while an unrecognized token is not, so it is
                    // looked up again on each request.
                    if (!inputApiKeys.Value.TryGet(apiKeyToken, out var cachedInputApiKey))
                    {
                        inputApiKey = tx.Value.LoadAll<Seq.Server.Data.Documents.Inputs.ApiKey>().FirstOrDefault(k => k.Token == apiKeyToken);
                        if (inputApiKey == null)
                        {
                            Log.Debug("Request received with an unrecognized API key header {Token}", apiKeyToken);
                            // Only the raw events endpoint also writes to the ingestion log.
                            if (path == "/api/events/raw")
                                IngestionLog.Log.Debug("Payload from {ClientHostIP} specified invalid API key {Token}", nancyContext.Request.UserHostAddress, apiKeyToken);
                        }
                        else
                        {
                            cachedInputApiKey = inputApiKeys.Value.GetOrAdd(inputApiKey);
                        }
                    }

                    // Whether it came from the cache or was just added, the cached entry's ApiKey
                    // is the one used for the rest of the request.
                    if (cachedInputApiKey != null)
                        inputApiKey = cachedInputApiKey.ApiKey;
                }

                User authUser = null;

                // When authentication is disabled, authUser stays null and the request continues
                // with at most an API key.
                if (settings.Value.Current.IsAuthenticationEnabled)
                {
                    string sessionCookie;
                    string apiToken;
                    // Evaluation stops at the first failure: a missing cookie, an unknown session,
                    // or a session token naming no user document all fall back to the API key
                    // check below.
                    if (!nancyContext.Request.Cookies.TryGetValue(sessionList.Value.AuthCookieName, out sessionCookie) || !sessionList.Value.TryGetSession(sessionCookie, out apiToken) || !tx.Value.TryLoad(apiToken, out authUser))
                    {
                        // There's no valid session; fall back on the API key, which must be
                        // able to act as a principal unless the path is public.
                        if (!ApiEndpoints.IsPublicPath(path, nancyContext.Request.Method))
                        {
                            if (inputApiKey == null || (!inputApiKey.CanActAsPrincipal))
                            {
                                return new JsonResponse(new { Error = "Please log in." }, new JsonNetSerializer()) { StatusCode = HttpStatusCode.Unauthorized };
                            }
                        }
                    }
                }

                // A request with neither a user nor an API key still reaches this point when
                // authentication is off or the path is public.
                if (authUser != null)
                    nancyContext.Items.Add("Seq-User", authUser);

                if (inputApiKey != null)
                    nancyContext.Items.Add("Seq-ApiKey", inputApiKey);

                // Null lets Nancy run the remaining before-request items and then the route.
                return null;
            });

            pipelines.OnError.AddItemToEndOfPipeline((nancyContext, exception) =>
            {
                // These four exception types become client errors; anything else is a 500.
                if (exception is BadRequestException ||
                    exception is FlareException ||
                    exception is NotFoundException ||
                    exception is System.Text.RegularExpressions.RegexMatchTimeoutException)
                {
                    Log.Debug("Bad request for {RequestUrl}: {Message}", nancyContext.Request.Url, exception.Message);
                    PopLogContext(nancyContext);
                    var badRequestException = exception as BadRequestException;
                    var notFoundException = exception as NotFoundException;
                    var timeoutException = exception as System.Text.RegularExpressions.RegexMatchTimeoutException;
                    // BadRequestException supplies its own status; FlareException and regex
                    // timeouts default to 400, and NotFoundException is forced to 404.
                    var status = badRequestException?.StatusCode ?? HttpStatusCode.BadRequest;
                    if (notFoundException != null) status = HttpStatusCode.NotFound;
                    var message = exception.Message;
                    if (timeoutException != null)
                        message = "The pattern provided for a `LIKE` clause or regular expression cannot be executed without consuming excessive server resources.";
                    return new JsonResponse(new { Error = message }, new JsonNetSerializer()) { StatusCode = status };
                }

                // The full exception is logged under a random token, and only that token is
                // returned, so a client report can be matched to the log entry.
                var token = Guid.NewGuid().ToString("n");
                Log.Error(exception, "Error serving {RequestUrl} (token: {ErrorToken})", nancyContext.Request.Url, token);
                PopLogContext(nancyContext);
                return new JsonResponse(new { Error = "An unhandled error occurred while serving the request (token: " + token + ")." }, new JsonNetSerializer()) { StatusCode = HttpStatusCode.InternalServerError };
            });

            if (_corsConfiguration.IsCorsEnabled)
            {
                // Appended to the end, so it runs after the main hook has already passed the
                // request; a disallowed origin gets a 401.
                pipelines.BeforeRequest.AddItemToEndOfPipeline(ctx =>
                {
                    if (_corsConfiguration.IsDisallowed(ctx.Request))
                    {
                        Log.Warning("Cross-origin request from {ClientIP} was rejected", ctx.Request.UserHostAddress);
                        return new JsonResponse(new { Error = "Unauthorized." }, new JsonNetSerializer()) { StatusCode = HttpStatusCode.Unauthorized };
                    }
                    return null;
                });

                pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
                {
                    // CORS response headers are added after the route has produced its response.
                    _corsConfiguration.ApplyHeadersIfRequired(ctx.Request, ctx.Response);
                });
            }

            if (_hstsHeaderContent != null)
            {
                pipelines.AfterRequest.AddItemToEndOfPipeline(nancyContext =>
                {
                    nancyContext.Response.Headers.Add("Strict-Transport-Security", _hstsHeaderContent);
                });
            }

            // Registered last, so it logs the final status after any CORS or HSTS hooks and then
            // removes the request's log context.
            pipelines.AfterRequest.AddItemToEndOfPipeline(nancyContext =>
            {
                Log.Debug("Responding with {StatusCode}", nancyContext.Response.StatusCode);
                PopLogContext(nancyContext);
            });

            Log.Debug("Nancy bootstrapped.");
            IngestionLog.Log.Debug("The ingestion API is configured and accepting requests");
        }

        private static string GetApiKeyToken(NancyContext nancyContext)
        {
            // The header takes precedence; a missing or whitespace-only header falls back to the
            // "apiKey" query parameter.
            string apiKey = nancyContext.Request.Headers["X-Seq-ApiKey"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(apiKey))
                apiKey = nancyContext.Request.Query["apiKey"];

            // Surrounding whitespace is removed, so a header of " abc " yields "abc", and a blank
            // value yields null.
            var token = apiKey?.Trim();
            if (string.IsNullOrEmpty(token))
                return null;

            return token;
        }

        bool IsRedirectedHttpRequest(NancyContext nancyContext, out Response redirectResponse)
        {
            // Applies to any non-HTTPS scheme, before authentication, so even unauthenticated
            // requests are redirected.
            if (_redirectHttpToHttps &&
                !nancyContext.Request.Url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                var builder = new UriBuilder((string) nancyContext.Items["X-Seq-RawUrl"])
                {
                    Scheme = "https",
                    Port = 443,
                };

                redirectResponse = new RedirectResponse(builder.Uri.ToString(), RedirectResponse.RedirectType.Permanent);
                return true;
            }

            redirectResponse = null;
            return false;
        }

        bool IsForbiddenIngestionPortRequest(NancyContext nancyContext, string trimmedPath, out Response forbiddenResponse)
        {
            // Takes the path already trimmed by the caller. With ingestion port 5342, POST
            // /api/events/raw/ on 5342 is allowed, and GET / on 5342 gets 403.
            if (_ingestionPort.HasValue &&
                nancyContext.Request.Url.GetEffectivePort() == _ingestionPort)
            {
                if (trimmedPath != "/api/events/raw")
                {
                    Log.Debug("Attempt to {Method} {RequestUrl} on the configured ingestion-only port {IngestionPort}", nancyContext.Request.Method, nancyContext.Request.Url, _ingestionPort);
                    forbiddenResponse = new JsonResponse(new { Error = "Forbidden." }, new JsonNetSerializer()) { StatusCode = HttpStatusCode.Forbidden };
                    return true;
                }
            }

            forbiddenResponse = null;
            return false;
        }

        protected override void RegisterRequestContainerModules(ILifetimeScope container, System.Collections.Generic.IEnumerable<ModuleRegistration> moduleRegistrationTypes)
        {
            // We don't use Nancy's built-in module resolution mechanism, so no need
            // to resolve modules by name. We just want to know their CLI type at this point.
            // Resolve real module instances from GetModule() below.
        }

        protected override INancyModule GetModule(ILifetimeScope container, System.Type moduleType)
        {
            // Each module is resolved from the request's scope by its type, so its dependencies
            // share that request's unit of work.
            return (INancyModule) container.Resolve(moduleType);
        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            var serveUI = StaticContentConventionBuilder.AddDirectory("/", "UI");

            // The ingestion-port check runs before the UI directory is served, so static files are
            // also refused on the ingestion-only port.
            nancyConventions.StaticContentsConventions.Add((ctx, str) =>
            {
                var trimmedPath = ctx.Request.Url.Path.TrimEnd('/');
                if (IsForbiddenIngestionPortRequest(ctx, trimmedPath, out var forbiddenResponse))
                    return forbiddenResponse;

                return serveUI(ctx, str);
            });

            base.ConfigureConventions(nancyConventions);
        }

        static void PopLogContext(NancyContext nancyContext)
        {
            // Disposing the stored handle removes the RequestId property; TryGetValue makes this a
            // no-op when no log context was stored.
            if (nancyContext.Items.TryGetValue("LogContext", out object logContext))
                (logContext as IDisposable)?.Dispose();
        }
    }
}
