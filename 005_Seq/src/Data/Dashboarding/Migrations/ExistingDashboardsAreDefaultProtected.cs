using Serilog;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Dashboarding.Migrations;

// This migration appears before `PersonalDashboardsAreNeverProtected` in the history.
[Migration(506, "Pre-existing dashboards are protected by default")]
class ExistingDashboardsAreDefaultProtected : IMigration
{
    /// <summary>
    /// Marks every dashboard present when this runs as protected, personal ones included. Migration
    /// 517 later clears the flag on dashboards that have an owner.
    /// </summary>
    public void Apply(DocumentSession session)
    {
        // `LoadAll` doesn't use a cached statement (cached statements apparently only work with parameters) so pre-load
        // all the dashboards.
        var dashboards = session.LoadAll<Dashboard>();
        foreach (var dashboard in dashboards)
        {
            dashboard.IsProtected = true;
            Log.Information("Setting protected flag on {DashboardId}", dashboard.Id);
            session.Store(dashboard);
        }
    }
}
