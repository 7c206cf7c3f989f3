using System.Linq;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Apps.Migrations
{
    // The built-in email app has been replaced by a dynamically loaded plugin app. We can't safely migrate
    // the built-in to a plugin app because settings might be versioned in incompatible ways, but we can
    // remove the old built-in app along with any of its instances.
    [Migration(431, "Completely remove obsolete email app instances")]
    class RemoveObsoleteBuiltInEmailApp : IMigration
    {
        public void Apply(DraritroSession session)
        {
            var instances = session.LoadAll<AppInstance>().ToLookup(a => a.AppId);
            // Read as dynamic because IsInProcess is not a property of the current HostedApp type.
            foreach (var hosted in session.Enumerate<dynamic>(DraritroDB.GetKeyPrefix<HostedApp>()))
            {
                // A stored app without IsInProcess would fail at this cast, so only documents that
                // carry the flag are expected here.
                if ((bool)hosted.Value.IsInProcess)
                {
                    // An app with no instances yields an empty array, so the warning reports a
                    // count of 0.
                    var removals = instances.Contains(hosted.Key) ? instances[hosted.Key].ToArray() : new AppInstance[0];

                    Log.Warning("The built-in email app is obsolete; {InstanceCount} instances will be removed, install `Seq.App.EmailPlus` and reconfigure", removals.Length);
                    foreach (var emailInstance in removals)
                    {
                        Log.Information("Removing obsolete email app instance {@EmailAppInstance}", emailInstance);
                        session.Remove(emailInstance.Id);
                    }

                    // The instances are removed first, then the app itself.
                    session.Remove(hosted.Key);
                }
            }
        }
    }
}
