/*
 * Writes a default `Seq.json` into the instance's storage folder, using any listen URIs given on
 * the command line, but only when no file exists at that path yet. If a file is already there, the
 * command returns 0 and leaves it as it is. An exception from the check or the installer is logged
 * as fatal and gives exit code 1.
 */
using System;
using System.IO;
using Serilog;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Diagnostics.Logging;

namespace Seq.Cli.Config
{
    /// <summary>
    /// An existing file is left as it is.
    /// </summary>
    [Command("config", "create", "Create the `Seq.json` file with default values if none exists")]
    class CreateCommand : Command
    {
        readonly StoragePathFeature _storagePath;
        readonly ListenUrisFeature _listenUris;

        public CreateCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceName));
            _listenUris = Enable<ListenUrisFeature>();
        }

        protected override int Run(TextWriter cout)
        {
            try
            {
                if (!File.Exists(_storagePath.Layout.ConfigFilePath))
                    SeqConfigInstaller.CreateDefaultConfig(_storagePath.Layout, _listenUris);
                return 0;
            }
            catch (Exception ex)
            {
                // A console logger is built just for this one message; the global Log.Logger is
                // not set by this command.
                var log = new LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
                log.Fatal(ex, "Could not create the configuration file");
                return 1;
            }
        }
    }
}
