using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Signals.Migrations
{
    [Migration(425, "Apply groupings to initial signals")]
    public class ApplyGroupingsToInitialSignals : IMigration
    {
        /// <summary>
        /// Groups the built-in error and warning signals by level; signals that are missing are
        /// skipped.
        /// </summary>
        public void Apply(DraritroSession session)
        {
            // Implemented here because there's no general character in the filter semantics
            // that allows for an optional trailing bit (which would be required to implement
            // this semantics within filters).
            
            void AddToLevelGroup(Signal signal)
            {
                signal.Grouping = SignalGrouping.Explicit;
                signal.ExplicitGroupName = "@Level";
                session.Update(signal);    
            }
            
            if (session.TryLoad("signal-m33301", out Signal errors))
              AddToLevelGroup(errors);
              
            if (session.TryLoad("signal-m33302", out Signal warnings))
                AddToLevelGroup(warnings);
        }
    }
}
