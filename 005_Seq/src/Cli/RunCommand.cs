/*
 * Runs the server in the foreground until SIGINT or SIGTERM or, when started non-interactively on
 * Windows, under the service manager. It makes sure a `Seq.json` exists and loads the runtime
 * configuration. Listen URIs from the command line and a password from stdin then override the
 * loaded values. The startup console logger is replaced by one that also writes to telemetry, to
 * rolling files and, when configured, to a remote Seq server. The logger is flushed on every exit
 * path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Seq.Cli.Diagnostics;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config.Overrides;
using Seq.Diagnostics.Logging;
using Seq.Engine.Time;
using Seq.Features.Certificates;
using Seq.Features.Flags;
using Seq.Features.Telemetry;
using Seq.ServiceProcess;
using Seq.Web.Host;
using Serilog;

namespace Seq.Cli;

/// <summary>
/// Runs the server in the foreground until it is interrupted; a storage folder without a
/// `Seq.json` file gets a default one first.
/// </summary>
[Command("run", "Run the server interactively")]
class RunCommand : Command
{
    readonly InstanceNameFeature _instanceName;
    readonly StoragePathFeature _storagePath;
    readonly ListenUrisFeature _listenUris;
    bool _adminPasswordStdin;

    public RunCommand()
    {
        _instanceName = Enable<InstanceNameFeature>();
        _storagePath = Enable(new StoragePathFeature(_instanceName));
        _listenUris = Enable<ListenUrisFeature>();
        Options.Add("default-admin-password-stdin", "Read the default administrator password from `STDIN`; ignored after the first time Seq is run", _ => _adminPasswordStdin = true);
    }

    protected override int Run(TextWriter cout)
    {
        // A console-only logger is set first, so a failure while the configuration is loading is
        // still reported by the catch below.
        Log.Logger = new LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
        try
        {
            var layout = _storagePath.Layout;
            if (!File.Exists(layout.ConfigFilePath))
                SeqConfigInstaller.CreateDefaultConfig(layout, _listenUris);

            var config = RuntimeConfigurationLoader.Load(layout);
            // The loaded listen URIs are replaced only when the command line gave some.
            if (_listenUris.IsSpecified)
                config.Api.ListenUris = _listenUris.ListenUris;
            if (_adminPasswordStdin)
                config.FirstRun.AdminPassword = Console.In.ReadToEnd().TrimEnd('\r', '\n');

            // The server's own log also goes to the rolling files that the diagnostic report reads.
            var logFile = DefaultLoggerConfiguration.GetRollingLogFilePathFormat(config.Diagnostics.GetEffectiveInternalLogPath(), _instanceName.InstanceName);
            var telemetryClient = new TelemetryClient(config.Diagnostics.GetTelemetryServerUrl(), SystemClock.Instance);
            // The file sink writes compact JSON, one file per day, at the rolling path computed
            // above; it is built through a factory handed to ReopeningSink with a one-minute
            // interval.
            var loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Is(config.Diagnostics.InternalLoggingLevel)
                .WriteTo.SeqConsole()
                .WriteTo.Sink(telemetryClient)
                .WriteTo.Sink(new ReopeningSink(SystemClock.Instance,
                    () => new LoggerConfiguration().WriteTo.File(new SeqCompactJsonFormatter(), logFile, rollingInterval: RollingInterval.Day).CreateLogger(),
                    TimeSpan.FromMinutes(1), new InternalLogFailureListener()));
            if (config.Diagnostics.InternalLogServerUrl != null)
                loggerConfiguration.WriteTo.Seq(config.Diagnostics.InternalLogServerUrl);
            Log.Logger = loggerConfiguration.CreateLogger();
            EnvironmentInformationWriter.WriteEnvironmentInformation();

            using var stopped = new ManualResetEventSlim();
            // Setting Cancel stops the default termination on the signal, so Ctrl+C or SIGTERM
            // only releases the wait below and the server is then stopped in order.
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, s => { s.Cancel = true; stopped.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; stopped.Set(); });

            using var server = AspNetCoreBootstrapper.BuildServer(
                _instanceName.InstanceName,
                layout,
                config,
                telemetryClient,
                new FilesystemCertificateStore(config.Certificates, layout.DefaultCertificatesPath),
                new FeatureFlags(config.Features));

            // Started by the Windows service manager, which then starts and stops the server.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                // The service name has the same form the list command looks for in the registry:
                // `Seq` for the default instance and `Seq (name)` for a named one.
                ServiceBase.Run(new WindowsService(_instanceName.HasValue ? $"Seq ({_instanceName.InstanceName})" : "Seq", server));
                return 0;
            }

            // The order is start, wait for a signal, then Stop, so Stop runs before `server` is
            // disposed at the end of the block.
            server.Start();
            stopped.Wait();
            server.Stop();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "The server could not be run");
            return 1;
        }
        finally
        {
            // Runs after both success and failure, so buffered events reach the file and remote
            // sinks before the process exits.
            Log.CloseAndFlush();
        }
    }
}
