/*
 * Migration 517 clears IsProtected on dashboards that have an owner id, logging and storing only
 * the ones it changes. Dashboards with no owner keep their flag.
 */
using Seq.Server.Data.Dashboarding;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Dashboarding.Migrations;

[Migration(517, "Personal dashboards are never protected")]
class PersonalDashboardsAreNeverProtected : IMigration
{
    public void Apply(DocumentSession session)
    {
        var dashboards = session.Enumerate<Dashboard>();
        foreach (var (_, dashboard) in dashboards)
        {
            // For example, a protected dashboard with OwnerId "u1" is cleared, while one with a
            // null or empty OwnerId, or one that is not protected, is left as it is and not
            // stored.
            if (dashboard.IsProtected && !string.IsNullOrEmpty(dashboard.OwnerId))
            {
                dashboard.IsProtected = false;
                Log.Information("Removing protected flag from personal dashboard {DashboardId}", dashboard.Id);
                session.Store(dashboard);
            }
        }
    }
}
