/*
 * Moves retention policies from views onto the signals derived from those views. Any policy whose
 * derived signal cannot be loaded is deleted instead. Policies are enumerated under the
 * RetentionPolicy key prefix and written back or removed by key.
 */
using System.Linq;
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Retention.Migrations
{
    [Migration(215, "Retain events based on signals, not views, and clean out orphans")]
    class RetainBasedOnSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            // Read as dynamic because ViewId and SignalId are no longer properties of
            // RetentionPolicy.
            foreach (var retentionPolicy in session.Enumerate<dynamic>(DraritroDB.GetKeyPrefix<RetentionPolicy>()))
            {
                string viewId = retentionPolicy.Value.ViewId;
                // Policies without a view id are left untouched.
                if (!string.IsNullOrEmpty(viewId))
                {
                    // "view-5" maps to "signal-v5", and a signal must already exist under that id
                    // for the policy to survive.
                    var signalId = SignalMigration.MakeSignalIdFromViewId(viewId);
                    Signals.Signal signal;
                    if (session.TryLoad(signalId, out signal))
                    {
                        retentionPolicy.Value.SignalId = signalId;
                        retentionPolicy.Value.ViewId = null;
                        // Store by key writes the dynamic object back with the view id cleared and
                        // the signal id set.
                        session.Store(retentionPolicy.Key, retentionPolicy.Value);
                        Log.Debug("Upgraded retention policy {RetentionPolicyId} to run over signal {SignalId}", retentionPolicy.Key, signalId);
                    }
                    else
                    {
                        // If the signal is missing, the policy is removed outright rather than
                        // left pointing at nothing.
                        session.Remove(retentionPolicy.Key);
                        Log.Warning("Removed retention policy {RetentionPolicyId} because the view it specified no longer exists", retentionPolicy.Key);
                    }
                }
            }
        }
    }
}
