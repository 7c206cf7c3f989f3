/*
 * Prints the value of one `Seq.json` field as a single line. The file is read and the key from
 * `--key` is looked up through KeyValueSettings. A missing option, an unknown field or a read
 * failure is logged as fatal and returns 1, and no value is printed.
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
    [Command("config", "get", "Print a field of the `Seq.json` file")]
    class GetCommand : Command
    {
        readonly StoragePathFeature _storagePath;
        readonly ConfigKeyFeature _key;

        public GetCommand()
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
                // A false result is turned into an exception so that it shares the catch's logging
                // and exit code; the second out value is discarded.
                if (!KeyValueSettings.TryGetValue(cfg, _key.Key ?? throw new ArgumentException("A field must be specified with `--key`."), out var value, out _))
                    throw new ArgumentException("Option " + _key.Key + " not found");

                cout.WriteLine(value);
                return 0;
            }
            catch (Exception ex)
            {
                var log = new LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
                log.Fatal(ex, "Could not read the configuration field");
                return 1;
            }
        }
    }
}
