/*
 * Gives every alert whose IndexId is Guid.Empty a new random IndexId and stores it; alerts that
 * already have an id are neither changed nor stored.
 */
using System;
using Seq.Data.Alerting;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Signals.Migrations;

[Migration(803, "Assign index ids to alerts_")]
class AssignIndexIdsToAlerts : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var alert in session.LoadAll<Alert>())
        {
            if (alert.IndexId != Guid.Empty) continue;

            alert.IndexId = Guid.NewGuid();
            session.Store(alert);
        }
    }
}
