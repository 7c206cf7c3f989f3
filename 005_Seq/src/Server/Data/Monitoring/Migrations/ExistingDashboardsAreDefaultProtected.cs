using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Monitoring.Migrations
{
    /// <summary>
    /// Numbered step 506. Runs before 517, which clears the flag again on owned dashboards.
    /// </summary>
    [Migration(506, "Pre-existing dashboards are protected by default")]
    class ExistingDashboardsAreDefaultProtected : IMigration
    {
        public void Apply(DocumentSession session)
        {
            // Users have to unprotect dashboards to edit them via the web interface. Presumably they pass
            // a PAT or some other authentication token to bypass the check.
            var entries = session.Enumerate<Dashboard>(null);
            // Every dashboard is stored again, even one that is already protected.
            foreach (var (id, dashboard) in entries)
            {
                dashboard.IsProtected = true;
                Log.Information("Setting protected flag on {DashboardId}", id);
                session.Store(id, dashboard);
            }
        }
    }
}
