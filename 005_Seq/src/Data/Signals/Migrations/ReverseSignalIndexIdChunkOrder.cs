/*
 * Rewrites the IndexId of each signal that has one, and of every alert, through Migrate, and
 * stores each document.
 */
using System;
using Flare;
using Seq.Data.Alerting;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Signals.Migrations;

[Migration(20240108, "Update index identifier format")]
class ReverseSignalIndexIdChunkOrder : IMigration
{
    public static Guid Migrate(Guid legacy)
    {
        // The Guid is converted to a Key, and a new Key is built with its Little value passed
        // first and its Big value second; the result is converted back to a Guid.
        Key alreadyMigrated = legacy;
        Key redundant = new Key(alreadyMigrated.Little, alreadyMigrated.Big);
        return redundant.AsGuid();
    }

    public void Apply(DocumentSession session)
    {
        foreach (var signal in session.LoadAll<Signal>())
        {
            if (!signal.IndexId.HasValue) continue;

            signal.IndexId = Migrate(signal.IndexId.Value);
            session.Store(signal);
        }

        foreach (var alert in session.LoadAll<Alert>())
        {
            alert.IndexId = Migrate(alert.IndexId);
            session.Store(alert);
        }
    }
}
