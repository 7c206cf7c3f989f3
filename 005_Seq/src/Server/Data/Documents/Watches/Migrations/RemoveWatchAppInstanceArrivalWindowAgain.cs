/*
 * Migration 304 repeats the step of migration 231 under a new number: every app instance of the
 * watches hosted app has its arrival window cleared, is updated and is logged.
 */
using System.Linq;
using Newtonsoft.Json;
using Seq.Server.Data.Documents;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Watches.Migrations
{
    [Migration(304, "Use direct (unbuffered) input to trigger watches - reapply")]
    public class RemoveWatchAppInstanceArrivalWindowAgain : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var instance in session.Enumerate<Apps.AppInstance>().Select(ai => ai.Value))
            {
                if (instance.AppId == "hostedapp-watches")
                {
                    // If the window is already null, the same value is written back, so the
                    // instance's settings end up the same either way.
                    instance.ArrivalWindow = null;
                    session.Update(instance);
                    Log.Debug("Updated app instance {AppInstanceId} to use direct input", instance.Id);
                }
            }
        }
    }
}
