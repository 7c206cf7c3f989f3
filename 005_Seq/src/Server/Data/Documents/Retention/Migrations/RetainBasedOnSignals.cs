using System.Linq;
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Retention.Migrations
{
    /// <summary>
    /// Numbered after views become signals (201), so the signal made from the view can be loaded.
    /// </summary>
    [Migration(215, "Retain events based on signals, not views, and clean out orphans")]
    class RetainBasedOnSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var retentionPolicy in session.Enumerate<RetentionPolicy>().Select(rp => rp.Value))
            {
                // Policies without a view are left unchanged.
                if (!string.IsNullOrEmpty(retentionPolicy.ViewId))
                {
                    var signalId = SignalMigration.MakeSignalIdFromViewId(retentionPolicy.ViewId);
                    Signals.Signal signal;
                    // When no signal exists for the view, the policy is removed rather than left
                    // pointing at nothing.
                    if (session.TryLoad(signalId, out signal))
                    {
                        retentionPolicy.SignalId = signalId;
                        retentionPolicy.ViewId = null;
                        session.Update(retentionPolicy);
                        Log.Debug("Upgraded retention policy {RetentionPolicyId} to run over signal {SignalId}", retentionPolicy.Id, retentionPolicy.SignalId);
                    }
                    else
                    {
                        session.Remove(retentionPolicy.Id);
                        Log.Warning("Removed retention policy {RetentionPolicyId} because the view it specified no longer exists", retentionPolicy.Id);
                    }
                }
            }
        }
    }
}
