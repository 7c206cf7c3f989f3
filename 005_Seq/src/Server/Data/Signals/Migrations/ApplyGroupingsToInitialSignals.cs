/*
 * Migration 425 puts the two signals with these fixed ids into the explicit "@Level" group. Each
 * one is changed only if TryLoad finds it, so an absent id is skipped without error.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(425, "Apply groupings to initial signals")]
class ApplyGroupingsToInitialSignals : IMigration
{
    public void Apply(DocumentSession session)
    {
        void AddToLevelGroup(Signal signal)
        {
            signal.Grouping = SignalGrouping.Explicit;
            signal.ExplicitGroupName = "@Level";
            session.Store(signal);
        }

        if (session.TryLoad("signal-m33301", out Signal? logSignal))
            AddToLevelGroup(logSignal);
        
        if (session.TryLoad("signal-m33302", out Signal? exceptionSignal))
            AddToLevelGroup(exceptionSignal);
    }
}
