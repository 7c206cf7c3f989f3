/*
 * Compacts every storage extent found under the configured extents path, as an offline
 * command-line operation. The constructor registers the instance-name and storage-path features,
 * so the paths depend on the selected instance. Run sets up a console logger and starts a
 * background Ctrl+C listener that shares the `cancel` token with the loop. It then opens the
 * extent map and compacts the extents one at a time. A failed extent is logged and skipped. A
 * `false` from `TryCompact`, a cancellation or an empty store ends the run with exit code 1; only
 * a completed loop returns 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flare.Events;
using Flare.Storage;
using Flare.Storage.Extents;
using Flare.Storage.Esent;
using Flare.Storage.Lmdb;
using Serilog;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Config;
using Seq.Server.Util.Logging;

namespace Seq.Server.Cli
{
    [SuppressMessage("ReSharper", "CoVariantArrayConversion")]
    [Command("compact", "Release empty space in the event store")]
    class CompactCommand : Command
    {
        readonly StoragePathFeature _storagePath;

        public CompactCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            _storagePath = Enable<StoragePathFeature>(new StoragePathFeature(instanceName));
        }

        protected override int Run(TextWriter cout)
        {
            // Replaces the global logger so the `Log.*` calls below write to the console.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.SeqConsole()
                .CreateLogger();

            var cancel = new CancellationTokenSource();
            var finished = new CancellationTokenSource();

            // Makes Ctrl+C arrive as a key press instead of ending the process, so the loop can
            // stop cleanly between extents.
            Console.TreatControlCAsInput = true;

            // `ReadKey` blocks, so `finished` is only checked after each key press.
            Task.Run(() => {
                while (!finished.IsCancellationRequested)
                {
                    var keyInfo = Console.ReadKey(true);
                    if (keyInfo.Key == ConsoleKey.C && keyInfo.Modifiers.HasFlag(ConsoleModifiers.Control))
                    {
                        Console.WriteLine("Cancelling, please wait...");
                        cancel.Cancel();
                        break;
                    }
                }
            });

            Console.WriteLine("Compacting event storage at '{0}'; Press Ctrl+C to exit.", _storagePath.ExtentsPath);

            try
            {
                var seqConfig = SeqConfig.Read(_storagePath.ConfigFilePath);
                // Both storage engines are offered to the extent map. The LMDB engine's map size
                // comes from the instance configuration, so the config file must be readable
                // first.
                using (var extents = new ExtentMap(new IStorageEngine[] {new EsentStorageEngine(), new LmdbStorageEngine(seqConfig.Storage.Lmdb.ExtentMapSize)}, _storagePath.ExtentsPath))
                {
                    // The list is built up front so the total is known for the progress messages.
                    var toCompact = extents.Enumerate(TraversalDirection.Forward).ToList();
                    if (toCompact.Count == 0)
                    {
                        Console.WriteLine("No storage extents were found at '{0}'.", _storagePath.ExtentsPath);
                        // An empty store counts as a failure and returns exit code 1.
                        return 1;
                    }

                    Console.WriteLine("Found {0} extents to compact...", toCompact.Count);

                    var compacted = 0;
                    foreach (var extent in toCompact)
                    {
                        try
                        {
                            // The remaining count includes the current extent. With 5 extents, the
                            // first pass logs "5 out of 5" and the last logs "1 out of 5".
                            Log.Information("{Remaining} out of {Count} remaining", toCompact.Count - compacted, toCompact.Count);
                            // When compaction runs offline, every extent should be available, so
                            // `false` aborts the whole run rather than skipping the extent.
                            if (!extent.StorageEngine.TryCompact(extent, cancel.Token, true))
                            {
                                Log.Fatal("Compaction is running offline, but an extent reported it was not available");
                                return 1;
                            }

                            compacted++;
                        }
                        catch (Exception ex)
                        {
                            // A failed extent is not added to `compacted`, so later counts report
                            // only the successful extents.
                            Log.Error(ex, "Compaction of {Extent} failed; continuing...", extent);
                        }

                        // Checked only after each extent finishes, so Ctrl+C takes effect once the
                        // current `TryCompact` call returns.
                        if (cancel.IsCancellationRequested)
                        {
                            Console.WriteLine("Cancelled after processing {0} segments out of {1}.", compacted, toCompact.Count);
                            return 1;
                        }
                    }
                }

                finished.Cancel();
                Console.WriteLine("Done.");
                return 0;
            }
            catch (Exception ex)
            {
                // Errors from reading the config or opening the extent map are reported through
                // `cout` and give exit code 1.
                cout.WriteLine("Could not compact event storage: {0}", ex.Message);
                return 1;
            }
        }
    }
}
