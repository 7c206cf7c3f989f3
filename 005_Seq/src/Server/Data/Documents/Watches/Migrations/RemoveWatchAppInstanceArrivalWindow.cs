/*
 * Migration 231 clears the arrival window on every app instance of the watches hosted app and
 * writes each one back, so watches are triggered by direct input. Each updated instance is logged.
 */
using System.Linq;
using Newtonsoft.Json;
using Seq.Server.Data.Documents;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Watches.Migrations
{
    [Migration(231, "Use direct (unbuffered) input to trigger watches")]
    public class RemoveWatchAppInstanceArrivalWindow : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var instance in session.Enumerate<Apps.AppInstance>().Select(ai => ai.Value))
            {
                // Instances are matched by the fixed app id that migration 10 stored.
                if (instance.AppId == "hostedapp-watches")
                {
                    instance.ArrivalWindow = null;
                    session.Update(instance);
                    Log.Debug("Updated app instance {AppInstanceId} to use direct input", instance.Id);
                }
            }
        }
    }
}
