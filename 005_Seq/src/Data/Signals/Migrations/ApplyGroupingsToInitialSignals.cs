/*
 * Sets explicit grouping by "@Level" on the signals stored under the ids that CreateDefaultSignals
 * imports from its Errors and Warnings resources.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Signals.Migrations;

[Migration(425, "Apply groupings to initial signals")]
class ApplyGroupingsToInitialSignals : IMigration
{
    public void Apply(DocumentSession session)
    {
        // If either signal has been deleted, it is skipped and nothing is stored for it.
        if (session.TryLoad<Signal>("signal-m33301", out var errors))
            AddToLevelGroup(errors);

        if (session.TryLoad<Signal>("signal-m33302", out var warnings))
            AddToLevelGroup(warnings);

        void AddToLevelGroup(Signal signal)
        {
            signal.Grouping = SignalGrouping.Explicit;
            signal.ExplicitGroupName = "@Level";
            session.Store(signal);
        }
    }
}
