/*
 * Reads the current Configuration and saves a fix timestamp if none is stored. It then compares
 * that timestamp with the start of the event stream reported by the injected event store. Once the
 * flag is set, later runs return at once.
 */
using System;
using System.Linq;
using Seq.Data.Settings;
using Seq.Engine.Events;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Data.Storage.Migrations;

/// <summary>
/// Sets the 'ignore' flag for legacy event schema compatibility when the store holds no events written
/// more than an hour before the legacy write fix was applied.
/// </summary>
[Migration(20240409, "Disable legacy event schema compatibility if possible")]
class DisableLegacyEventSchemaCompatibilityIfPossible(IEventStore eventStore) : IMigration
{
    public void Apply(DocumentSession session)
    {
        var configuration = session.Load<Configuration>("configuration-current");

        if (configuration.IgnoreLegacyEventSchemaCompatibility) return;

        var logger = Log.ForContext<DisableLegacyEventSchemaCompatibilityIfPossible>();

        var fixAppliedAt = !string.IsNullOrEmpty(configuration.MEqMTWriteFixAppliedAt)
            ? DateTime.Parse(configuration.MEqMTWriteFixAppliedAt)
                .ToUniversalTime()
            : (DateTime?)null;

        if (!fixAppliedAt.HasValue)
        {
            logger.Information("Legacy event schema fix timestamp is missing; applying now");

            // With no stored timestamp, now becomes the fix time and is saved in round-trip
            // format.
            fixAppliedAt = DateTime.UtcNow;
            configuration.MEqMTWriteFixAppliedAt = fixAppliedAt.Value.ToString("o");
            session.Store(configuration);
        }

        // Takes the first row's value as the earliest event time. With no rows the value is null,
        // and the flag is set.
        var lowerBound = eventStore
            .Query("select seq_toisostring(timestamp(start), 0) from sys_stream_bounds")
            .Select(row => (DateTime?)DateTime.Parse((string)row.ColumnValues[0]).ToUniversalTime())
            .FirstOrDefault();

        if (lowerBound.HasValue)
        {
            // Events older than one hour before the fix keep compatibility. With the fix at 12:00,
            // an earliest event at 10:30 preserves it, while one at 11:30 sets the flag.
            if (lowerBound.Value < fixAppliedAt.Value.AddHours(-1))
            {
                logger.Information("Preserving legacy event schema compatibility");
                return;
            }
        }

        logger.Information("Legacy event schema compatibility is not required by this store; setting 'ignore' flag");

        configuration.IgnoreLegacyEventSchemaCompatibility = true;
        session.Store(configuration);
    }
}
