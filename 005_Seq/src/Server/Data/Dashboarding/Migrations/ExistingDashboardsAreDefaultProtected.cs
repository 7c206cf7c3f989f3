/*
 * Migration 506 sets IsProtected on every dashboard that exists when it runs, logs each id and
 * stores each one, whoever owns it. Migration 517 clears the flag again on dashboards that have an
 * owner.
 */
using Seq.Server.Data.Dashboarding;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Dashboarding.Migrations;

[Migration(506, "Pre-existing dashboards are protected by default")]
class ExistingDashboardsAreDefaultProtected : IMigration
{
    public void Apply(DocumentSession session)
    {
        var dashboards = session.Enumerate<Dashboard>();
        foreach (var (_, dashboard) in dashboards)
        {
            // Every dashboard is written, including ones that were already protected.
            dashboard.IsProtected = true;
            Log.Information("Setting protected flag on {DashboardId}", dashboard.Id);
            session.Store(dashboard);
        }
    }
}
