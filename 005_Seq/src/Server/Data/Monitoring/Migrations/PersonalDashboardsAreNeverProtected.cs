/*
 * Clears the protected flag on each dashboard that is protected and has a non-empty owner ID;
 * dashboards with a null or empty owner keep their flag, and only changed dashboards are logged
 * and stored.
 */
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Monitoring.Migrations
{
    [Migration(517, "Personal dashboards are never protected")]
    class PersonalDashboardsAreNeverProtected : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var entries = session.Enumerate<Dashboard>(null);
            foreach (var (id, dashboard) in entries)
            {
                if (dashboard.IsProtected && !string.IsNullOrEmpty(dashboard.OwnerId))
                {
                    dashboard.IsProtected = false;
                    Log.Information("Removing protected flag from personal dashboard {DashboardId}", id);
                    session.Store(id, dashboard);
                }
            }
        }
    }
}
