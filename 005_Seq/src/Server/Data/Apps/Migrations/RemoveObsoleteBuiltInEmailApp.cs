/*
 * Migration that deletes every in-process hosted app and every app instance that points at it,
 * logging a warning with the instance count for each such app. Apps are read as untyped dynamic
 * documents by the HostedApp id prefix. Instances are grouped by AppId once, before the loop, so
 * each app's instances can be found by its document key.
 */
using Newtonsoft.Json.Linq;
using Draritro.Documents;
using Serilog;

namespace Seq.Server.Data.Apps.Migrations
{
    [Draritro.Migration.Migration(431, "Completely remove obsolete email app instances")]
    class RemoveObsoleteBuiltInEmailApp : Draritro.Migration.IMigration
    {
        public void Apply(Draritro.DocumentSession session)
        {
            var appInstancesByAppId = session.LoadAll<AppInstance>().ToLookup(a => a.AppId);
            
            foreach (var app in session.Enumerate<dynamic>(DraritroDocument.GetIdPrefix<HostedApp>()))
            {
                // Note we use `dynamic` here until the built-in email app is removed in favor of the
                // pluggable version

                if (!(bool)app.Value.IsInProcess)
                    continue;

                // An app with no instances gives an empty array, so the warning reports 0 and only
                // the app document is removed.
                var emailAppInstances = appInstancesByAppId.Contains(app.Key) ? appInstancesByAppId[app.Key].ToArray() : new AppInstance[0];
                
                Log.Warning("The built-in email app is obsolete; {InstanceCount} instances will be removed, install `Seq.App.EmailPlus` and reconfigure", emailAppInstances.Length);

                foreach (var emailAppInstance in emailAppInstances)
                {
                    Log.Information("Removing obsolete email app instance {@EmailAppInstance}", emailAppInstance);
                    session.Remove(emailAppInstance.Id);
                }
                
                session.Remove(app.Key);
            }
        }
    }
}
