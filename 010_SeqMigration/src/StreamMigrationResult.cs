/*
 * Carries the date before which extents still await background migration; null means none.
 */
namespace Seq.Migration;

public readonly struct StreamMigrationResult
{
    public DateTime? LowWaterMark { get; }

    public StreamMigrationResult(DateTime? migratedFrom)
    {
        LowWaterMark = migratedFrom;
    }
}
