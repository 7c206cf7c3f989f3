/*
 * Sets up the web host. ConfigureServices registers MVC, rate limiting, CORS, gRPC and data
 * protection, then moves every registration into an Autofac container, which TryGet exposes.
 * Configure then builds the request pipeline. Middleware, CORS, authentication, routing, rate
 * limiting, endpoints and static files run in the order they are added, so that order decides what
 * each request meets.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Seq.Config;
using Seq.Features.Encryption;
using Seq.Web.Authentication;
using Seq.Web.Grpc;
using Seq.Web.Middleware;
using Seq.Web.Security;
using System.IO;
using System.Linq;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;

namespace Seq.Web.Host;

class Startup : IStartup, IApplicationContainerAccessor
{
    readonly SeqConfig _config;
    readonly string _instanceName;
    readonly Autofac.Module _serverModule;

    /// <summary>
    /// This policy is registered only when WillEnableCors() is true, and Configure uses it under
    /// that same condition.
    /// </summary>
    const string ApiCorsPolicyName = "AllowSpecificOrigins";
    const string IngestionCorsPolicyName = "AllowIngestion";

    IContainer? _applicationContainer;

    public Startup(SeqConfig config, string instanceName, Autofac.Module serverModule)
    {
        _config = config;
        _instanceName = instanceName;
        _serverModule = serverModule;
    }

    /// <summary>
    /// Returns null until ConfigureServices has built the container, despite the null-forgiving
    /// operator.
    /// </summary>
    public IContainer TryGet() => _applicationContainer!;

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddSeqOpenIdConnectAuthentication(_instanceName, _config.Api);

        // Registering controllers as services lets the Autofac container create them; the filter
        // applies to every action.
        services.AddMvc()
            .AddControllersAsServices()
            .AddMvcOptions(options => options.Filters.Add<JsonPostVerificationFilter>())
            .ConfigureApplicationPartManager(manager => manager.FeatureProviders.Add(new SeqControllerFeatureProvider()));

        // The Ingest and Query policies are registered in every case, with a no-limit partition
        // when unconfigured, so the RequireRateLimiting("Ingest") calls in Configure always find a
        // policy.
        services.AddRateLimiter(limiter =>
        {
            if (_config.Api.GlobalRateLimit.HasValue)
            {
                // The partition key is constant, so every request shares one concurrency limiter
                // and the limit caps concurrent requests across the whole server.
                limiter.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
                    RateLimitPartition.GetConcurrencyLimiter("Global", _ =>
                    {
                        var options = new ConcurrencyLimiterOptions
                        {
                            PermitLimit = _config.Api.GlobalRateLimit.Value,
                            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
                        };
                        // An unset queue limit equals the permit limit; with a limit of 20, 20
                        // requests run, 20 more wait oldest first, and any beyond that are
                        // rejected.
                        options.QueueLimit = _config.Api.GlobalQueueLimit ?? options.PermitLimit;
                        return options;
                    }));
            }

            if (_config.Api.IngestRateLimit.HasValue)
            {
                // As with the global limiter, the fixed key means all endpoints using this policy
                // share one limit.
                limiter.AddPolicy("Ingest", context =>
                    RateLimitPartition.GetConcurrencyLimiter("Ingest", _ =>
                    {
                        var options = new ConcurrencyLimiterOptions
                        {
                            PermitLimit = _config.Api.IngestRateLimit.Value,
                            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
                        };
                        options.QueueLimit = _config.Api.IngestQueueLimit ?? options.PermitLimit;
                        return options;
                    }));
            }
            else
            {
                limiter.AddPolicy("Ingest", _ => RateLimitPartition.GetNoLimiter("Ingest"));
            }

            if (_config.Api.QueryRateLimit.HasValue)
            {
                limiter.AddPolicy("Query", context =>
                    RateLimitPartition.GetConcurrencyLimiter("Query", _ =>
                    {
                        var options = new ConcurrencyLimiterOptions
                        {
                            PermitLimit = _config.Api.QueryRateLimit.Value,
                            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
                        };
                        options.QueueLimit = _config.Api.QueryQueueLimit ?? options.PermitLimit;
                        return options;
                    }));
            }
            else
            {
                limiter.AddPolicy("Query", _ => RateLimitPartition.GetNoLimiter("Query"));
            }
        });

        services.AddResponseCompression();

        services.AddCors(options =>
        {
            if (_config.Api.WillEnableCors())
            {
                // A trailing slash is trimmed from each listen URI, because a browser's Origin
                // header carries none; configured extra origins are added after them.
                options.AddPolicy(ApiCorsPolicyName, policy => policy
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .WithOrigins(_config.Api.ListenUris
                        .Select(uri => uri.TrimEnd('/'))
                        .Concat(_config.Api.CorsAllowedOrigins)
                        .ToArray()));
            }

            // Always registered: any origin may send, but only with POST and OPTIONS.
            options.AddPolicy(IngestionCorsPolicyName, policy => policy
                .AllowAnyHeader()
                .AllowAnyOrigin()
                .WithMethods("POST", "OPTIONS"));
        });

        services.AddHttpClient();

        // Incoming gRPC messages are capped at 10 × 1024 × 1024 = 10,485,760 bytes.
        services.AddGrpc(opts => opts.MaxReceiveMessageSize = 10 * 1024 * 1024);

        // The repository is created here so that the same instance serves key management and is
        // registered as a singleton below.
        var dataProtectionRepository = new DocumentStoreXmlRepository();
        // Its Encryption is assigned only after the container is built, because that value is
        // resolved from the container.
        var dataProtectionEncryptor = new SecretKeyXmlEncryptor();
        services.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlRepository = dataProtectionRepository;
                options.XmlEncryptor = dataProtectionEncryptor;
            });
        services.AddSingleton(dataProtectionRepository);

        // Registered under the same condition that adds AuditingMiddleware in Configure.
        if (_config.Audit.WillEnableAuditing())
            services.AddHttpContextAccessor();

        var builder = new ContainerBuilder();
        builder.Populate(services);
        // The module is registered after Populate; where both register the same service, Autofac
        // resolves the later one, the module's, by default.
        builder.RegisterModule(_serverModule);

        _applicationContainer = builder.Build();

        dataProtectionEncryptor.Encryption = _applicationContainer.Resolve<IPortableEncryption>();

        // Returning this provider makes the framework resolve every service from the Autofac
        // container.
        return new AutofacServiceProvider(_applicationContainer);
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseMiddleware<RequestMetricsTagsMiddleware>();
        // Compression comes early so that it wraps the responses of everything added after it.
        app.UseResponseCompression();

        if (_config.Api.RedirectHttpToHttps)
            app.UseMiddleware<HttpRedirectionMiddleware>();

        if (_config.Api.GetIngestionPorts().Any())
            app.UseMiddleware<IngestionPortMiddleware>();

        app.UseMiddleware<HealthEndpointMiddleware>();

        app.UseWebSockets(new()
        {
            KeepAliveInterval = TimeSpan.FromSeconds(25)
        });

        // Exceptions thrown by the middleware added before this point fall outside it.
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

        // StartsWithSegments matches whole path segments, so "/ingest/x" matches but "/ingestion"
        // does not.
        app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments("/api/events/raw") || ctx.Request.Path.StartsWithSegments("/ingest"),
                    whenIngestion => whenIngestion.UseCors(IngestionCorsPolicyName));

        // Only /api/events/raw is left out here, so requests under /ingest pass through both CORS
        // middlewares when CORS is enabled.
        if(_config.Api.WillEnableCors())
            app.UseWhen(ctx => !ctx.Request.Path.StartsWithSegments("/api/events/raw"),
                whenNotIngestion => whenNotIngestion.UseCors(ApiCorsPolicyName));

        app.UseAuthentication();
        app.UseMiddleware<RequestAuthenticationMiddleware>();
        app.UseRouting();
        // The limiter follows UseRouting so it can see the endpoint's RequireRateLimiting policy;
        // the global limiter applies to every request that reaches it.
        app.UseRateLimiter();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            // The three OpenTelemetry services share the single Ingest partition, and so one
            // concurrency limit.
            endpoints.MapGrpcService<OpenTelemetryV1LogsService>().RequireRateLimiting("Ingest");
            endpoints.MapGrpcService<OpenTelemetryV1TraceService>().RequireRateLimiting("Ingest");
            endpoints.MapGrpcService<OpenTelemetryV1MetricsService>().RequireRateLimiting("Ingest");
        });
        // Runs only for requests that no endpoint handled.
        app.UseMiddleware<IndexHtmlMiddleware>();

        // static files should be last so that requests can be routed to wwwroot
        var webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
        // An empty RequestPath serves wwwroot from the site root, and ServeUnknownFileTypes serves
        // files of any extension.
        app.UseStaticFiles(new StaticFileOptions
        {
            RequestPath = "",
            ServeUnknownFileTypes = true,
            // Without the user interface's files there is no folder, and every file is missing.
            FileProvider = Directory.Exists(webRoot) ? new PhysicalFileProvider(webRoot) : new NullFileProvider(),
            OnPrepareResponse = ctx =>
            {
                // One year in seconds: 365 × 86,400 = 31,536,000; the early return means script
                // files get none of the index.html headers.
                if (ctx.File.Name.EndsWith(".js", StringComparison.Ordinal))
                {
                    // The lifetime of `system.js` is managed by chunk hash, since Seq upgrades may also upgrade
                    // the JavaScript code.
                    ctx.Context.Response.Headers.CacheControl = "public, max-age=31536000";
                    return;
                }

                // Other files keep the default headers.
                if (ctx.File.Name != "index.html")
                    return;

                // A past expiry, no-store, no-cache and the removal of ETag and Last-Modified
                // leave the browser nothing to cache or revalidate, so index.html is fetched fresh
                // each time.
                ctx.Context.Response.Headers.Append("Expires", "Tue, 01 Jan 1980 1:00:00 GMT");
                ctx.Context.Response.Headers.Append("Cache-Control", "no-store");
                ctx.Context.Response.Headers.Append("Pragma", "no-cache");
                ctx.Context.Response.Headers.Remove("ETag");
                ctx.Context.Response.Headers.Remove("Last-Modified");

                // Resolved per request from the request's services, so the current API
                // configuration is read each time.
                var config = ctx.Context.RequestServices.GetRequiredService<SeqApiConfig>();
                // With the entries 'self' and one host, this gives "frame-ancestors 'self' host";
                // with no entries, 'none' forbids all framing.
                var frameAncestors = config.FrameAncestors.Length > 0 ? $"frame-ancestors {string.Join(" ", config.FrameAncestors)}" : "frame-ancestors 'none'";

                // Scripts load only from the same origin; inline styles are allowed, and
                // connections may go to the same origin or to ws: addresses.
                ctx.Context.Response.Headers.Append("Content-Security-Policy",
                    $"default-src 'self'; frame-src 'self'; {frameAncestors}; connect-src 'self' ws:; img-src 'self' https: blob:; style-src 'self' 'unsafe-inline'; script-src 'self';");
                ctx.Context.Response.Headers.Append("Referrer-Policy", "no-referrer");
            },
        });

    }
}
