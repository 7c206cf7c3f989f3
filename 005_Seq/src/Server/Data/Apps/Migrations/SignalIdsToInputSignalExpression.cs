/*
 * Migration that turns each app instance's list of signal ids into an input signal expression.
 * Documents are read as dynamic JSON by the AppInstance id prefix. Those with no SignalIds are
 * skipped, and the rest get an InputSignalExpression property built by
 * SignalExpression.FromIntersectedIds and are then stored.
 */
using Newtonsoft.Json.Linq;
using Draritro.Documents;
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Apps.Migrations
{
    [Draritro.Migration.Migration(420, "Convert app instance input to signal expression")]
    class SignalIdsToInputSignalExpression : Draritro.Migration.IMigration
    {
        public void Apply(Draritro.DocumentSession session)
        {
            var appInstances = session.Enumerate<dynamic>(DraritroDocument.GetIdPrefix<AppInstance>());
            foreach (var (_, appInstance) in appInstances)
            {
                if (appInstance.SignalIds == null)
                    continue;

                Serilog.Log.Information("Converting input of {AppInstanceTitle}", (string)appInstance.Title);

                List<string> signalIds = new List<string>();
                foreach (var id in appInstance.SignalIds)
                {
                    string str = (string)id;
                    // Null and blank entries are dropped, so ["signal-1", " ", null] becomes
                    // ["signal-1"].
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        signalIds.Add(str);
                    }
                }

                var ese = SignalExpression.FromIntersectedIds(signalIds);
                // When no expression comes back, the document is not stored and keeps only its
                // SignalIds.
                if (ese != null)
                {
                    appInstance.InputSignalExpression = JObject.FromObject(ese);
                    session.Store(appInstance);
                }
            }
        }
    }
}
