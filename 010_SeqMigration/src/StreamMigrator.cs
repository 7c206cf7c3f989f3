/*
 * Folds a legacy Extents directory into a single stream file. At startup, Migrate walks the
 * extents newest first. FLARE extents are merged straight in, and any other extent that ends
 * within the last hour is converted to FLARE and then merged, because new events may still land
 * there. Older non-FLARE extents are left for ContinueBackgroundMigration, which converts them in
 * place with coalescing and reports progress. The returned low-water mark is the end of the newest
 * extent left behind. The Extents directory is deleted only when nothing is left.
 */
using Seq.Migration.Engines;
using Seq.Migration.Engines.Esent;
using Seq.Migration.Engines.Flare;
using Seq.Migration.Engines.Lmdb;
using Seq.Migration.Layout;
using Flare.Events;
using Flare.Time;

namespace Seq.Migration;

public static class StreamMigrator
{
    public static StreamMigrationResult Migrate(string storageRootPath, string streamFilePath, IClock clock)
    {
        if (storageRootPath == null)
            throw new ArgumentNullException(nameof(storageRootPath));
        
        if (streamFilePath == null)
            throw new ArgumentNullException(nameof(streamFilePath));
        
        if (clock == null)
            throw new ArgumentNullException(nameof(clock));
        
        var extentsPath = Path.Combine(storageRootPath, "Extents");

        if (!Directory.Exists(extentsPath))
        {
            Serilog.Log.Debug("No storage extents are present");
            // The default result has a null LowWaterMark, meaning nothing awaits migration.
            return default;
        }

        // Makes sure the stream file's directory exists before any merge writes into it.
        Directory.CreateDirectory(Path.GetDirectoryName(streamFilePath)!);

        Serilog.Log.Information("An `Extents` directory is present at {ExtentsPath}; checking for event data to migrate", extentsPath);

        using var extentMap = CreateExtentMap(extentsPath, out var flareStorageEngine);

        // Take a copy to prevent enumeration (and consequent lookups) from stumbling over newly-added extents
        var extents = extentMap.Enumerate(TraversalDirection.Backward).ToArray();

        DateTime? migratedFrom = default;

        // Example: with the clock at 12:00 the threshold is 11:00, so an extent ending after 11:00
        // is migrated now.
        var migrateThreshold = clock.UtcNow.AddHours(-1);
        foreach (var storageExtent in extents)
        {
            if (storageExtent is FlareStorageExtent flareStorageExtent)
            {
                // FLARE extents count as the first migration milestone, and can be directly slurped into the stream

                Serilog.Log.Information("Merging FLARE extent {ExtentRange} directly into {StreamPath}", storageExtent.Range, streamFilePath);

                var flareStorageExtentDataFilePath = flareStorageExtent.DataFilePath;
                // The path is read before the extent is disposed. Merge is then given true, so the
                // extent's directory is deleted once the merge succeeds.
                flareStorageExtent.Dispose();
                ExtentMergeTool.Merge(flareStorageExtentDataFilePath, streamFilePath, true);
            }
            else if (storageExtent.Range.EndUtc > migrateThreshold)
            {
                Serilog.Log.Information("The {ExtentType} extent {ExtentRange} must be eagerly migrated in order to allow ingestion of new events", storageExtent.GetType().Name, storageExtent.Range);
                
                // Runs without cancellation and without coalescing, since the result is merged and
                // deleted straight away.
                var migratedExtentDataFilePath = ExtentMigrator.Migrate(flareStorageEngine, storageExtent, false, default);
                
                ExtentMergeTool.Merge(migratedExtentDataFilePath, streamFilePath, true);
            }
            else
            {
                Serilog.Log.Information("Extent {ExtentRange} using {ExtentType} will require background migration", storageExtent.Range, storageExtent.GetType().Name);

                // The ??= operator keeps the first value seen, and with backward traversal that is
                // the end of the newest extent left behind. Example: with extents left that end on
                // day 14 and day 7, the mark is day 14's end.
                migratedFrom ??= storageExtent.Range.EndUtc;
            }
        }
        
        if (migratedFrom == null)
        {
            Serilog.Log.Information("No further extents exist at {ExtentsPath}, removing directory", extentsPath);
            // Reached only when every extent was merged, so no legacy data remains.
            Directory.Delete(extentsPath, true);
        }
        else
        {
            Serilog.Log.Information("Extents with data prior to {MigratedFrom:o} will be background-migrated " +
                "to avoid downtime; the server will not return or accept events with timestamps earlier than this date " +
                "until migration is complete and the server process is restarted",
                migratedFrom.Value);
        }

        return new StreamMigrationResult(migratedFrom);
    }

    public static void ContinueBackgroundMigration(string storageRootPath, StreamMigrationStatus migrationStatus, CancellationToken cancel)
    {
        if (storageRootPath == null)
            throw new ArgumentNullException(nameof(storageRootPath));

        Serilog.Log.Information("Beginning background extent migration");

        using var extentMap = CreateExtentMap(Path.Combine(storageRootPath, "Extents"), out var flareStorageEngine);

        // Take a copy to prevent enumeration (and consequent lookups) from stumbling over newly-added extents
        var extents = extentMap.Enumerate(TraversalDirection.Backward).ToArray();

        // Cancellation is checked between extents; the token is also handed to ExtentMigrator for
        // the copy itself.
        for (var i = 0; i < extents.Length; i++)
        {
            if (cancel.IsCancellationRequested)
            {
                Serilog.Log.Information("Background migration canceled");
                return;
            }

            // Progress is reported before the FLARE check, so skipped extents still count in
            // current and total.
            migrationStatus.BackgroundMigratingExtent(i + 1, extents.Length);

            var extent = extents[i];
            if (extent is FlareStorageExtent)
            {
                Serilog.Log.Warning("Unexpected FLARE storage extent present for {ExtentRange}; ignoring", extent.Range);
                continue;
            }

            Serilog.Log.Information("Background-migrating extent for {ExtentRange} from {ExtentType} to FLARE format", extent.Range, extent.GetType().Name);

            // The returned path is not used: converted extents stay under Extents as FLARE, and
            // the next Migrate call merges them into the stream.
            ExtentMigrator.Migrate(flareStorageEngine, extent, true, cancel);
        }
        Serilog.Log.Information("Background migration is complete; the server must be restarted to make migrated data visible");

        migrationStatus.BackgroundMigrationComplete();
    }

    static ExtentMap CreateExtentMap(string extentsPath, out FlareStorageEngine flareStorageEngine)
    {
        // FLARE is listed first, so ExtentMap prefers it when detecting a directory's engine and
        // uses it as the default for new extents.
        flareStorageEngine = new FlareStorageEngine();
        return new ExtentMap(
            new IStorageEngine[]
            {
                flareStorageEngine,
                new EsentStorageEngine(),
                new LmdbStorageEngine(200_000_000_000),
            },
            extentsPath);
    }
}
