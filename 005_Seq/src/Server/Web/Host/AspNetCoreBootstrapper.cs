/*
 * Builds the web host that runs the server. It wraps the configuration for the platform host and
 * creates a Startup around a SeqServerModule. It then assembles a WebHostBuilder with the platform
 * host, that Startup instance, Serilog, an HTTP forwarder and telemetry listeners. The built
 * host's container supplies the WorkerPool and ServerStatus handed to the returned ServerService.
 */
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Engine.Certificates;
using Seq.Engine.Workers;
using Seq.Server.Features.Telemetry;
using Seq.ServiceProcess;

namespace Seq.Server.Web.Host
{
    static class AspNetCoreBootstrapper
    {
        public static ServerService BuildServer(
            string instanceName,
            StorageLayout storageLayout,
            SeqConfig config,
            TelemetryClient telemetryClient,
            IFilesystemCertificateStore certificateStore,
            Features.Flags.IFeatureFlags featureFlags)
        {
            var configuration = new PlatformHostConfiguration(config);
            // The same PlatformHostConfiguration instance goes to both the module and
            // UsePlatformHost, so both share its state.
            var startup = new Startup(config, instanceName, new SeqServerModule(instanceName, storageLayout, config, telemetryClient, configuration, featureFlags));
            var webHostName = startup.GetType().Assembly.GetName().Name;
            var host = new WebHostBuilder()
                .UsePlatformHost(config.Api, configuration, certificateStore, featureFlags)
                .UseSetting(WebHostDefaults.ApplicationKey, webHostName)
                .ConfigureServices(services =>
                {
                    services.AddSerilog();
                    services.AddSingleton<IStartup>(startup);
                    services.AddHttpForwarder();
                    services.AddTelemetryListeners();
                })
                .Build();
            // TryGet is read only after Build, and a null result stops startup with an exception;
            // GetService returns null for either service if it isn't registered.
            return new ServerService(startup.TryGet() ?? throw new InvalidOperationException("Container was not built."), host, config.Api, host.Services.GetService<WorkerPool>(), host.Services.GetService<ServerStatus>());
        }
    }
}
