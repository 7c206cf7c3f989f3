/*
 * Removes one field from an instance's `Seq.json`. The file is read whole, the field named by
 * `--key` is cleared in memory, and the whole configuration is written back to the same path. Any
 * failure, a missing `--key` included, is logged as fatal to the console and gives exit code 1.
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
    [Command("config", "clear", "Clear a field in the `Seq.json` file")]
    class ClearCommand : Command
    {
        readonly StoragePathFeature _storagePath;
        readonly ConfigKeyFeature _key;

        public ClearCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceName));
            _key = Enable<ConfigKeyFeature>();
        }

        protected override int Run(TextWriter cout)
        {
            try
            {
                var cfg = SeqConfig.Read(_storagePath.Layout.ConfigFilePath);
                // The key check throws inside the try, so a missing `--key` reaches the catch
                // below, and the file is never rewritten in that case.
                KeyValueSettings.Clear(cfg, _key.Key ?? throw new ArgumentException("A field must be specified with `--key`."));
                SeqConfig.Write(_storagePath.Layout.ConfigFilePath, cfg);
                return 0;
            }
            catch (Exception ex)
            {
                var log = new LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
                log.Fatal(ex, "Could not clear the configuration field");
                return 1;
            }
        }
    }
}
