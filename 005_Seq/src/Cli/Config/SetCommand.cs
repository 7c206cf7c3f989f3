/*
 * Reads the instance's JSON configuration file, sets one key to a given value, and writes the
 * whole file back. The config file path comes from the storage path feature, which is built from
 * the instance-name feature, so the constructor enables that feature first.
 */
using System;
using System.IO;
using Serilog;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Config;
using Seq.Config.Settings;
using Seq.Diagnostics.Logging;

namespace Seq.Cli.Config
{
    [Command("config", "set", "Set a field in the `Seq.json` file")]
    class SetCommand : Command
    {
        readonly StoragePathFeature _storagePath;
        readonly ConfigKeyFeature _key;
        readonly ConfigValueFeature _value;

        public SetCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceName));
            _key = Enable<ConfigKeyFeature>();
            _value = Enable<ConfigValueFeature>();
        }

        protected override int Run(TextWriter cout)
        {
            try
            {
                var cfg = SeqConfig.Read(_storagePath.Layout.ConfigFilePath);
                // Reading, setting and writing share one try block, so an error in Read or Set
                // means Write is never reached. Any error is logged as fatal to a console logger
                // made only for this purpose, and the exit code is 1.
                KeyValueSettings.Set(cfg, _key.Key, _value.ReadValue());
                SeqConfig.Write(_storagePath.Layout.ConfigFilePath, cfg);
                return 0;
            }
            catch (Exception ex)
            {
                var log = new LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
                log.Fatal(ex, "Could not set the configuration field");
                return 1;
            }
        }
    }
}
