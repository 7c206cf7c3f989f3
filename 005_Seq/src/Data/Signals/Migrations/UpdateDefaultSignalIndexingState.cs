/*
 * Gives a new IndexId to each signal whose id starts with "signal-m", the prefix of the ids
 * imported by the default and tracing signal migrations, when it has none or has Guid.Empty. Each
 * change is logged.
 */
using System;
using System.Linq;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Data.Signals.Migrations;

[Migration(20260401, "Update indexing state of default signals")]
class UpdateDefaultSignalIndexingState : IMigration
{
    public void Apply(DocumentSession session)
    {
        var wellKnownSignals = session.LoadAll<Signal>().Where(s => s.Id.StartsWith("signal-m"));
        foreach (var signal in wellKnownSignals)
        {
            if (signal.IndexId != null && signal.IndexId.Value != Guid.Empty)
                continue;

            Log.Information("Enabling indexing for default signal {SignalId}/{SignalTitle}", signal.Id, signal.Title);
            signal.IndexId = Guid.NewGuid();
            session.Store(signal);
        }
    }
}
