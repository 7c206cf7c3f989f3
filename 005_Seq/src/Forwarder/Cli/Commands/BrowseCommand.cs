/*
 * Reads this instance's config file, takes the first configured API listen URI and asks the
 * operating system to open it. The exit code is 0 on success. It is 1 when no URI is configured or
 * when anything throws, and a thrown exception is also written to the console at Fatal level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Config;
using Seq.Diagnostics.Logging;
using Serilog;
using Serilog.Events;

namespace Seq.Forwarder.Cli.Commands
{
    [Command("browse", "Open a web browser at the address configured for the Seq instance")]
    class BrowseCommand : Command
    {
        readonly StoragePathFeature _storagePath;

        public BrowseCommand()
        {
            // The instance name feature is passed into the storage path feature, and Run reads
            // that feature's ConfigFilePath.
            var instanceName = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceName));
        }

        protected override int Run(TextWriter cout)
        {
            try
            {
                var config = SeqConfig.Read(_storagePath.ConfigFilePath);
                // Only the first listen URI is used. FirstOrDefault gives null when the list is
                // empty, which the check below turns into exit code 1.
                var listenUri = config.Api.ListenUris.FirstOrDefault();

                if (listenUri == null)
                {
                    cout.WriteLine("No listen URI is configured for the Seq instance.");
                    return 1;
                }

                // With UseShellExecute the URL is handed to the shell (the system's opener), so
                // whatever browser is registered for the scheme opens it.
                Process.Start(new ProcessStartInfo(listenUri) { UseShellExecute = true });
                return 0;
            }
            catch (Exception ex)
            {
                // A one-off console logger with a Verbose minimum level is created here just to
                // report the failure.
                new LoggerConfiguration()
                    .WriteTo.SeqConsole(LogEventLevel.Verbose)
                    .CreateLogger()
                    .Fatal(ex, "Could not open the system default web browser");
                return 1;
            }
        }
    }
}
