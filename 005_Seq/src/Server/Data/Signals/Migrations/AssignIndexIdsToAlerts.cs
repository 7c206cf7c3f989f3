/*
 * Migration 803 gives each alert whose IndexId is Guid.Empty a new Guid and stores it. Alerts that
 * already have an id keep it, so running it again changes nothing.
 */
using System;
using Seq.Server.Data.Alerting;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(803, "Assign index ids to alerts_")]
class AssignIndexIdsToAlerts : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (_, alert) in session.Enumerate<Alert>())
        {
            
            if (alert.IndexId == Guid.Empty)
            {
                alert.IndexId = Guid.NewGuid();
                session.Store(alert);
            }
        }
    }
}
