using Serilog;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Dashboarding.Migrations;

[Migration(517, "Personal dashboards are never protected")]
class PersonalDashboardsAreNeverProtected : IMigration
{
    public void Apply(DocumentSession session)
    {
        // `LoadAll` doesn't use a cached statement (cached statements apoparently only work with parameters) so pre-load
        // all the dashboards.
        var dashboards = session.LoadAll<Dashboard>();
        foreach (var dashboard in dashboards)
        {
            // A non-empty OwnerId marks a personal dashboard. Shared and already-unprotected
            // dashboards aren't stored again, so only changed documents are written.
            if (dashboard.IsProtected && !string.IsNullOrEmpty(dashboard.OwnerId))
            {
                dashboard.IsProtected = false;
                Log.Information("Removing protected flag from personal dashboard {DashboardId}", dashboard.Id);
                session.Store(dashboard);
            }
        }
    }
}
