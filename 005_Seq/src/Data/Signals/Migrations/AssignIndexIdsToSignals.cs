/*
 * Gives each signal with a null or Guid.Empty IndexId a fresh random one and stores it, so running
 * it again changes nothing.
 */
using System;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Signals.Migrations;

[Migration(505, "Assign index ids to signals")]
class AssignIndexIdsToSignals : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var signal in session.LoadAll<Signal>())
        {
            if (signal.IndexId != null && signal.IndexId.Value != Guid.Empty) continue;

            signal.IndexId = Guid.NewGuid();
            session.Store(signal);
        }
    }
}
