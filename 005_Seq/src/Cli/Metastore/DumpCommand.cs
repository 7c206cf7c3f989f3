/*
 * Exports every document in the offline metastore at the configured storage location into a new
 * directory of JSON files, one file per key. The constructor enables the instance name and storage
 * path features. Run loads the runtime configuration for that layout, opens an offline store
 * session and writes each entry as UTF-8 without a byte order mark. It logs to the console and
 * returns 0 on success, or logs the exception and returns 1 on any failure.
 */
using System;
using System.IO;
using System.Text;
using Draritro;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config.Overrides;
using Seq.Util.IO;
using Seq.Diagnostics.Logging;

namespace Seq.Cli.Metastore
{
    [Command("metastore", "dump", "Dump entries from Seq's internal metastore into JSON files", Visibility = FeatureVisibility.Hidden)]
    class DumpCommand : Command
    {
        readonly StoragePathFeature _storagePath;

        public DumpCommand()
        {
            var instanceNameFeature = Enable<InstanceNameFeature>();
            // The storage path feature takes the instance name feature, so that feature has to be
            // enabled first.
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
        }

        protected override int Run(TextWriter cout)
        {
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
            try
            {
                var utf8WithoutBom = new UTF8Encoding(false);
                // The directory name is the current UTC tick count in lowercase hex, relative to
                // the working directory; for example, 255 ticks gives "ff".
                var outputDir = DateTime.UtcNow.Ticks.ToString("x");
                var outputPath = Path.GetFullPath(outputDir);
                Serilog.Log.Information("Dumping document store to {OutputPath}", outputPath);
                Directory.CreateDirectory(outputPath);
                
                var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
                using var readStore = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config);
                using var read = readStore.BeginSession();
                var n = 0;
                foreach (var (key, value) in read.UnsafeEnumerate<dynamic>())
                {
                    // The file name is the entry key plus ".json", so each document lands in its
                    // own file.
                    var destPath = Path.Combine(outputPath, key + ".json");
                    FileExt.SyncAllText(destPath, value, utf8WithoutBom);
                    ++n;
                }
                
                Serilog.Log.Information("Done, {Count} documents written", n);
                return 0;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Dump failed");
                return 1;
            }
        }
    }
}
