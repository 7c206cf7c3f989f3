/*
 * Migration 333 imports three default signals from DefaultSignals JSON under fixed keys, but only
 * when no signal exists yet. Migration 335 finds these signals by their Description value.
 */
using Draritro;
using Draritro.Migration;
using System.Linq;

namespace Seq.Server.Data.Documents.Signals.Migrations
{
    [Migration(333, "Configure default signals")]
    public class CreateInitialSignals : IMigration
    {
        public const string Description = "Automatically created";

        public void Apply(DraritroSession session)
        {
            // If any signal exists, the migration does nothing, so existing signals are never
            // overwritten.
            if (session.LoadAll<Signal>().FirstOrDefault() != null)
                return;
            
            session.Import("signal-m33301", DefaultSignals.Errors_json);
            session.Import("signal-m33302", DefaultSignals.Warnings_json);
            session.Import("signal-m33303", DefaultSignals.Exceptions_json);
        }
    }
}
