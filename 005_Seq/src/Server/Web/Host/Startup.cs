/*
 * Configures the server's ASP.NET Core services and its HTTP request pipeline. ConfigureServices
 * registers authentication, MVC, rate limiting, CORS, gRPC and data protection, then builds an
 * Autofac container from those registrations and the supplied server module and returns it as the
 * service provider. The container is kept in _applicationContainer, which TryGet exposes, so
 * TryGet returns null until ConfigureServices has run. Configure then assembles the middleware
 * chain in a fixed order and uses the CORS policy names and rate-limiting policy names that
 * ConfigureServices registered.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.RateLimiting;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Flare;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Seq.Config;
using Seq.Engine;
using Seq.Engine.Certificates;
using Seq.Server.Features.Flags;
using Seq.Server.Web.Authentication;
using Seq.Server.Web.Grpc;
using Seq.Server.Web.Middleware;
using Seq.Server.Web.RateLimiting;
using Seq.Server.Web.Security;
using Serilog;

namespace Seq.Server.Web.Host;

class Startup : IStartup, IApplicationContainerAccessor
{
    /// <summary>
    /// Policy names are shared between ConfigureServices, which registers them, and Configure,
    /// which applies them, so both sides must use these constants.
    /// </summary>
    const string ApiCorsPolicyName = "AllowSpecificOrigins";
    const string IngestionCorsPolicyName = "AllowIngestion";

    readonly SeqConfig _config;
    readonly string _instanceName;
    readonly Autofac.Module _serverModule;
    /// <summary>
    /// Assigned once ConfigureServices builds the container; null before that.
    /// </summary>
    IContainer? _applicationContainer;

    public Startup(SeqConfig config, string instanceName, Autofac.Module serverModule)
    {
        _config = config;
        _instanceName = instanceName;
        _serverModule = serverModule;
    }

    public IContainer? TryGet()
    {
        return _applicationContainer;
    }

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddSeqOpenIdConnectAuthentication(_instanceName, _config.Api);

        services
            .AddMvc()
            .AddControllersAsServices()
            .AddMvcOptions(options =>
            {
                // Added as a global filter, so it applies to every MVC action.
                options.Filters.Add<JsonPostVerificationFilter>();
            })
            .ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new SeqControllerFeatureProvider());
            });

        // If GlobalQueueLimit is unset, the queue limit defaults to the permit count: with
        // GlobalRateLimit 8, 8 requests run at once, 8 more wait oldest-first, and further ones
        // are rejected. Ingest and Query use the same rule.
        services.AddRateLimiter(limiter =>
        {
            if (_config.Api.GlobalRateLimit != null)
                limiter.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(a =>
                    RateLimitPartition.GetConcurrencyLimiter(
                        "Global",
                        _ => new ConcurrencyLimiterOptions
                        {
                            PermitLimit = _config.Api.GlobalRateLimit.Value,
                            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                            QueueLimit = _config.Api.GlobalQueueLimit ?? _config.Api.GlobalRateLimit.Value
                        }));

            if (_config.Api.IngestRateLimit != null)
            {
                limiter.AddPolicy("Ingest", a =>
                    RateLimitPartition
                        .GetConcurrencyLimiter(
                            "Ingest",
                            _ => new ConcurrencyLimiterOptions
                            {
                                PermitLimit = _config.Api.IngestRateLimit.Value,
                                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                                QueueLimit = _config.Api.IngestQueueLimit ?? _config.Api.IngestRateLimit.Value
                            })
                        .ReportMetrics("Ingest"));
            }
            else
            {
                // Registered even without a configured limit, because the gRPC endpoints call
                // RequireRateLimiting("Ingest") and the policy must exist; metrics are still
                // reported.
                limiter.AddPolicy("Ingest", _ => RateLimitPartition.GetNoLimiter("Ingest").ReportMetrics("Ingest"));
            }

            // As with Ingest, the "Query" policy is always registered, with no limiter when
            // QueryRateLimit is unset.
            if (_config.Api.QueryRateLimit != null)
                limiter.AddPolicy("Query", a =>
                    RateLimitPartition
                        .GetConcurrencyLimiter(
                            "Query",
                            _ => new ConcurrencyLimiterOptions
                            {
                                PermitLimit = _config.Api.QueryRateLimit.Value,
                                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                                QueueLimit = _config.Api.QueryQueueLimit ?? _config.Api.QueryRateLimit.Value
                            })
                        .ReportMetrics("Query"));
            else
                limiter.AddPolicy("Query", _ => RateLimitPartition.GetNoLimiter("Query").ReportMetrics("Query"));
        });
        
        services.AddResponseCompression();

        services.AddCors(options =>
        {
            // Listen URIs are trimmed of a trailing '/' because a browser's Origin header never
            // ends in one, then joined with the configured extra origins.
            if (_config.Api.WillEnableCors())
            {
                options.AddPolicy(ApiCorsPolicyName,
                    policy => policy
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .WithOrigins(_config.Api.ListenUris
                            .Select(uri => uri.TrimEnd('/'))
                            .Concat(_config.Api.CorsAllowedOrigins)
                            .ToArray()));
            }
            
            // Always registered and applied only to raw event ingestion: any origin and any header
            // are accepted, but only POST and OPTIONS.
            options.AddPolicy(IngestionCorsPolicyName,
                policy => policy
                    .AllowAnyHeader()
                    .AllowAnyOrigin()
                    .WithMethods("POST", "OPTIONS"));
        });

        services.AddHttpClient();

        // 10 * 1024 * 1024 = 10,485,760 bytes is the largest gRPC message accepted.
        services.AddGrpc(opts => opts.MaxReceiveMessageSize = 10 * 1024 * 1024);

        // The same repository instance is used for key management here and registered as a
        // singleton below, so resolved consumers see the store the keys live in.
        var dataProtectionRepository = new DocumentStoreXmlRepository();
        
        // Created before the container exists; its Encryption is filled in only after the build,
        // so keys cannot be encrypted earlier.
        var dataProtectionEncryptor = new SecretKeyXmlEncryptor();
        
        services
            .AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlRepository = dataProtectionRepository;
                options.XmlEncryptor = dataProtectionEncryptor;
            });
        
        services.AddSingleton(dataProtectionRepository);

        // Only needed when auditing is on, which matches the AuditingMiddleware condition in
        // Configure.
        if (_config.Audit.WillEnableAuditing())
            services.AddHttpContextAccessor();

        var builder = new Autofac.ContainerBuilder();
        builder.Populate(services);
        // Registered after Populate, so under Autofac's last-registration-wins rule the server
        // module can override framework defaults.
        builder.RegisterModule(_serverModule);
        _applicationContainer = builder.Build();

        // Completes the encryptor created above; this resolution needs the built container, so it
        // cannot move earlier.
        dataProtectionEncryptor.Encryption = _applicationContainer.Resolve<Features.Encryption.IPortableEncryption>();

        // Returning this provider makes the Autofac container the application's service provider.
        return new AutofacServiceProvider(_applicationContainer);
    }

    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    [SuppressMessage("ReSharper", "ObjectCreationAsStatement")]
    public void Configure(IApplicationBuilder app)
    {
        // The order of these middleware are important; the first middleware is a top-level wrapper of the subsequent
        // one, and so on down the chain...
        
        app.UseResponseCompression();

        // Placed near the top so plain HTTP requests are redirected before most other middleware
        // runs.
        if (_config.Api.RedirectHttpToHttps)
            app.UseMiddleware<HttpRedirectionMiddleware>();
        
        if (_config.Api.GetIngestionPorts().Length > 0)
            // WARNING: this middleware must run before ALL ingestion middleware.
            app.UseMiddleware<IngestionPortMiddleware>();
        
        // Sits ahead of authentication, exception logging and the cluster, auditing and status
        // middleware.
        app.UseMiddleware<HealthEndpointMiddleware>();

        // WebSocket connections are sent a keep-alive ping every 25 seconds.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(25) });

        // Wraps every middleware registered after it, but not those above.
        app.UseMiddleware<UnhandledExceptionLoggingMiddleware>();

        if (_config.Cluster.IsEnabled)
            app.UseMiddleware<ClusterNodeMiddleware>();

        if (_config.Audit.WillEnableAuditing())
            app.UseMiddleware<AuditingMiddleware>();

        app.UseMiddleware<UniversalHeadersMiddleware>();

        app.UseMiddleware<ServerStatusMiddleware>();

        if (_config.Api.CanonicalUri != null)
            app.UseMiddleware<CanonicalUriMiddleware>();

        if (_config.Api.WillEnableHsts())
            app.UseMiddleware<HstsMiddleware>();

        // The two UseWhen branches use opposite conditions on the same path, so a request gets at
        // most one CORS policy: the permissive ingestion one for /api/events/raw, or the API one
        // elsewhere when it is enabled.
        app.UseWhen(context => context.Request.Path.StartsWithSegments("/api/events/raw"),
            maybeIngestion => maybeIngestion.UseCors(IngestionCorsPolicyName));

        if (_config.Api.WillEnableCors())
        {
            app.UseWhen(context => !context.Request.Path.StartsWithSegments("/api/events/raw"),
                notIngestion => notIngestion.UseCors(ApiCorsPolicyName));
        }

        // Framework authentication runs first so RequestAuthenticationMiddleware can work with the
        // result.
        app.UseAuthentication();

        app.UseMiddleware<RequestAuthenticationMiddleware>();

        app.UseRouting();

        // Must follow UseRouting so the endpoint's RequireRateLimiting metadata is known when the
        // limiter runs.
        app.UseRateLimiter();
        
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();

            endpoints.MapGrpcService<OpenTelemetryV1LogsService>().RequireRateLimiting("Ingest");
            endpoints.MapGrpcService<OpenTelemetryV1TraceService>().RequireRateLimiting("Ingest");

            // The flag is read once while the pipeline is built, so changing it later does not map
            // or unmap the metrics service.
            var ff = app.ApplicationServices.GetRequiredService<IFeatureFlags>();
            if (ff.IsEnabled(FeatureFlag.IngestOtlpMetrics))
                endpoints.MapGrpcService<OpenTelemetryV1MetricsService>().RequireRateLimiting("Ingest");
        });
        
        // Runs after endpoint routing and before static files.
        app.UseMiddleware<IndexHtmlMiddleware>();

        // Files come from wwwroot under the application's base directory at the site root;
        // ServeUnknownFileTypes lets files with unregistered extensions be served too.
        app.UseStaticFiles(new StaticFileOptions
        {
            RequestPath = "",
            ServeUnknownFileTypes = true,
            FileProvider = new PhysicalFileProvider(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot")),
            OnPrepareResponse = ctx =>
            {
                // All Seq .js files are fingerprinted and cacheable...
                if (ctx.File.Name.EndsWith(".js", StringComparison.Ordinal))
                {
                    // Returns at once, so .js files get only this caching header and none of the
                    // index.html headers below.
                    ctx.Context.Response.Headers.CacheControl = "public, max-age=31536000";
                    return;
                }

                // But be careful with others...
                if (ctx.File.Name != "index.html")
                    return;

                ctx.Context.Response.Headers
                    .Append("Expires", "Tue, 01 Jan 1980 1:00:00 GMT");

                ctx.Context.Response.Headers
                    .Append("Cache-Control", "no-store");

                ctx.Context.Response.Headers
                    .Append("Pragma", "no-cache");

                // Removing the validators stops conditional requests from being answered with a
                // cached copy.
                ctx.Context.Response.Headers.Remove("ETag");
                ctx.Context.Response.Headers.Remove("Last-Modified");

                // Resolved from the request's services on each response.
                var apiConfig = ctx.Context.RequestServices.GetRequiredService<SeqApiConfig>();

                // For example, FrameAncestors ["'self'"] gives "frame-ancestors 'self'", and an
                // empty array gives "frame-ancestors 'none'", which forbids framing.
                var frameAncestors = apiConfig.FrameAncestors.Length != 0
                    ? "frame-ancestors " + string.Join(" ", apiConfig.FrameAncestors)
                    : "frame-ancestors 'none'";

                // Resources load only from the same origin, with connections also allowed to ws:
                // and images also allowed from https: and blob:.
                ctx.Context.Response.Headers.Append(
                    "Content-Security-Policy",
                    "default-src 'self'; " +
                    "frame-src 'self'; " +
                    frameAncestors + "; " +
                    "connect-src 'self' ws:; " +
                    "img-src 'self' https: blob:; " +
                    "style-src 'self' 'unsafe-inline'; " +
                    "script-src 'self';");

                // The browser sends no Referer header from this page.
                ctx.Context.Response.Headers
                    .Append("Referrer-Policy", "no-referrer");
            }
        });
    }
}
