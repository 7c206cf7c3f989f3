/*
 * A migration that gives every signal lacking an index id a new random Guid, storing only the
 * signals it changes.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Signals;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(505, Description)]
class AssignIndexIdsToSignals : IMigration
{
    const string Description = "Assign index ids to signals";

    public void Apply(DocumentSession session)
    {
        foreach (var (_, signal) in session.Enumerate<Signal>())
        {
            // Signals that already have an id are left untouched, so rerunning the migration keeps
            // existing ids stable.
            if (signal.IndexId != Guid.Empty)
                continue;

            signal.IndexId = Guid.NewGuid();
            session.Store(signal);
        }
    }
}
