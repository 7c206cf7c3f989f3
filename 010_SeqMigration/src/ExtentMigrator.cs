/*
 * Rewrites one storage extent, whatever engine it uses, as a FLARE extent in the same directory.
 * Events are copied in batches of 500 into a new extent built under a sibling Migration folder.
 * The old extent directory is then moved aside to Old_<id>, the new one is moved into its place,
 * and the Migration folder is deleted. Afterwards the .tick files are back-dated and, when
 * coalesce is set, the new data file is reopened so its buffers can be coalesced. The source
 * extent is disposed along the way.
 */
using Seq.Migration.Engines;
using Seq.Migration.Engines.Flare;

namespace Seq.Migration;

static class ExtentMigrator
{
    // Returns path to new extent data file
    public static string Migrate(FlareStorageEngine flareStorageEngine, StorageExtent extent, bool coalesce, CancellationToken cancel)
    {
        var extentPath = Path.GetDirectoryName(extent.DataFilePath) ?? throw new ArgumentException("The extent must carry full path information.");
        // One level up from the extent directory gives the Extents root; Migration is created
        // beside the extent folders.
        var extentsPath = Path.GetDirectoryName(extentPath)
            ?? throw new ArgumentException("The extent must be under Extents.");
        // A fresh id per call keeps the New_ and Old_ folders of this run apart from any left in
        // Migration by an earlier failed run.
        var uniqueId = Guid.NewGuid().ToString("n");
        var migrationPath = Path.Combine(extentsPath, "Migration");
        var migrationExtentPath = Path.Combine(migrationPath, "New_" + uniqueId);
        var migrationExtentDataFilePath = Path.Combine(migrationExtentPath, flareStorageEngine.ExtentDataFileName);

        Serilog.Log.Information("Creating a replacement FLARE extent file at {ExtentPath}", migrationExtentDataFilePath);
        
        try
        {
            if (!Directory.Exists(migrationExtentPath))
                Directory.CreateDirectory(migrationExtentPath);

            var events = 0;
            // The source extent is disposed here, so the caller's extent object is closed by the
            // time the directories are moved.
            using (extent)
            using (var target = (FlareStorageExtent) flareStorageEngine.CreateExtent(extent.Range, migrationExtentDataFilePath))
            {
                Serilog.Log.Information("Copying events to the new extent file; cancellation will require manual cleanup");

                // Example: 1,234 events are flushed as 500 after the 500th event and 500 after the
                // 1,000th, and the last 234 by the flush after the loop.
                var buffer = new List<Flare.Events.StructuredEvent>(500);

                foreach (var e in extent.Get(cancel))
                {
                    buffer.Add(e);
                    events++;

                    if (buffer.Count == 500)
                    {
                        target.Add(buffer.ToArray());
                        buffer.Clear();
                    }
                }
                // Flushes the remainder, which is empty when the count is a multiple of 500.
                target.Add(buffer.ToArray());
                // Checked after the copy and before any directory is moved, so a cancelled copy
                // leaves the original extent directory untouched.
                cancel.ThrowIfCancellationRequested();
            }

            Serilog.Log.Information("Copying complete; {Count} events copied", events);

            var oldMigrationExtentPath = Path.Combine(migrationPath, "Old_" + uniqueId);

            Serilog.Log.Information("Moving old extent folder to {MoveOutPath}", oldMigrationExtentPath);

            // Moving the old folder out first frees extentPath, because Directory.Move fails when
            // its destination already exists.
            Directory.Move(extentPath, oldMigrationExtentPath);

            Serilog.Log.Information("Moving new extent to {ExtentDirectory}", extentPath);

            Directory.Move(migrationExtentPath, extentPath);

            Serilog.Log.Information("Deleting migration temporary files");

            // The original data, now in Old_<id>, is deleted only after the new extent sits at
            // extentPath.
            Directory.Delete(migrationPath, true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(
                ex,
                "Automated migration failed for {Extent}; temporary files may have been left in {MigrationPath}",
                extentPath,
                migrationExtentPath);
            // Nothing is rolled back, so a failure after the first move can leave extentPath
            // empty.
            throw;
        }

        // Make the new extent look as old as possible; the solution doesn't actually depend on this, but prevents
        // a wave of indexing immediately after migration.

        Serilog.Log.Information("Performing post-migration optimization");

        Serilog.Log.Information("Modifying file last-write times to reduce indexing delays");

        // Re-date the tickfiles so that they don't get triggered for an immediate indexing using the new pattern
        var workingTimeNintyDaysAgo = DateTime.UtcNow.AddDays(-1);
        // Only .tick files directly in the extent directory are touched, and each is set to one
        // day before now.
        foreach (var tickfile in Directory.GetFiles(extentPath, "*.tick"))
        {
            File.SetLastWriteTimeUtc(tickfile, workingTimeNintyDaysAgo);
        }

        if (coalesce)
        {
            var newProductionExtentDataFilePath = Path.Combine(extentPath, flareStorageEngine.ExtentDataFileName);
            // Opens a second extent over the file that was just copied, after the copy target has
            // been disposed.
            using (var productionExtent = (FlareStorageExtent) flareStorageEngine.CreateExtent(extent.Range, newProductionExtentDataFilePath))
                productionExtent.CoalesceBuffers(cancel);
        }

        // extent.DataFilePath's directory is extentPath, so this points at the new data file in
        // the original location.
        return Path.Combine(Path.GetDirectoryName(extent.DataFilePath)!, flareStorageEngine.ExtentDataFileName);
    }
}
