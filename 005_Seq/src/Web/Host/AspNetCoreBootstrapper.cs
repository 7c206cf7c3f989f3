/*
 * Builds the server process from one configuration object, which feeds a platform host
 * configuration, a server module and a startup object. These are wired into a web host, and the
 * startup instance is registered as the host's IStartup. After the host is built, the startup's
 * container is read back. It is passed, together with the host and two services resolved from the
 * host, into the returned ServerService.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Features.Telemetry;
using Serilog;

namespace Seq.Web.Host;

static class AspNetCoreBootstrapper
{
    public static ServiceProcess.ServerService BuildServer(
        string instanceName,
        StorageLayout storageLayout,
        SeqConfig config,
        TelemetryClient telemetryClient,
        Seq.Engine.Certificates.IFilesystemCertificateStore certificateStore,
        Seq.Features.Flags.IFeatureFlags featureFlags)
    {
        // The same platform host configuration object is shared by the server module and the host
        // setup below.
        var platformHostConfiguration = new PlatformHostConfiguration(config);
        
        var serverModule = new SeqServerModule(
            instanceName,
            storageLayout,
            config,
            telemetryClient,
            platformHostConfiguration,
            featureFlags);

        var startup = new Startup(
            config, 
            instanceName, 
            serverModule);
        
        // The startup type's assembly name becomes the host's application key.
        var applicationAssembly = startup.GetType().Assembly;

        var webHost = new WebHostBuilder()
            .UsePlatformHost(config.Api, platformHostConfiguration, certificateStore, featureFlags)
            .UseSetting(WebHostDefaults.ApplicationKey, applicationAssembly.GetName().Name)
            .ConfigureServices(services =>
            {
                services.AddSerilog();
                // Registering the existing instance makes the host use this startup object instead
                // of constructing its own.
                services.AddSingleton<IStartup>(startup);
                services.AddHttpForwarder();
                services.AddTelemetryListeners();
            })
            .Build();

        // This must come after Build(). A null container fails here instead of producing a server
        // without one.
        var dep = startup.TryGet() ?? throw new InvalidOperationException("Container was not built.");

        // GetService returns null for unregistered services, so the worker pool and status passed
        // here may be null.
        return new ServiceProcess.ServerService(
            dep,
            webHost,
            config.Api,
            webHost.Services.GetService<Engine.Workers.WorkerPool>(),
            webHost.Services.GetService<ServerStatus>());
    }
}
