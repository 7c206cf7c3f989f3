/*
 * Writes every document in the instance's internal document store to its own JSON file, in a new
 * folder under the current directory. The configuration is read and environment overrides are
 * applied before the store is opened offline, so environment variables affect how the store is
 * opened. Documents are then enumerated in one session and written out by key, and a count is
 * logged at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config;
using Seq.Config.Overrides;
using Seq.Diagnostics.Logging;
using Serilog;

namespace Seq.Cli
{
    [Command("dump", "Dump entries from Seq's internal document store into JSON files", IsHidden = true)]
    class DumpCommand: Command
    {
        readonly StoragePathFeature _storagePath;

        public DumpCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceName));
        }

        protected override int Run(TextWriter cout)
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.SeqConsole()
                .CreateLogger();

            try
            {
                var utf8NoBom = new UTF8Encoding(false);

                // The folder is named after the current UTC tick count in hexadecimal, so each run
                // gets a new folder unless two runs start in the same tick.
                var outputDir = Path.GetFullPath(DateTime.UtcNow.Ticks.ToString("x"));
                Log.Information("Dumping document store to {OutputPath}", outputDir);
                Directory.CreateDirectory(outputDir);

                var config = SeqConfig.Read(_storagePath.ConfigFilePath);
                EnvironmentOverrides.Apply(config);

                using (var docStore = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config))
                using (var session = docStore.BeginSession())
                {
                    var dumped = 0;
                    foreach (var doc in session.UnsafeEnumerate<object>())
                    {
                        // Each document's key becomes its file name with `.json` appended, and the
                        // value is written as UTF-8 with no byte-order mark; a write that throws
                        // ends the dump with exit code 1.
                        File.WriteAllText(Path.Combine(outputDir, doc.Key + ".json"), doc.Value, utf8NoBom);
                        ++dumped;
                    }
                    Log.Information("Done, {Count} documents written", dumped);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Dump failed");
                return 1;
            }
        }
    }
}
