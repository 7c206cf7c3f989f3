/*
 * Two migrations that set the configured new-user dashboard list to the comma-joined ids of shared
 * dashboards, meaning those with no owner.
 */
using System.Linq;
using Newtonsoft.Json;
using Seq.Data.Dashboarding;
using Seq.Data.Queries;
using Seq.Data.Settings;
using Seq.Data.Signals;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;

namespace Seq.Data.Workspaces.Migrations;

[Migration(20240614, "Fix broken new user default dashboard ids")]
class NewUserDefaultsFixIncorrectDashboardIds : IMigration
{
    public void Apply(DocumentSession session)
    {
        var config = session.Load<Configuration>("configuration-current");
        var showDashboardIds = config.NewUserShowDashboardIds ?? "";
        // If any comma-separated entry fails the Dashboard id check, the whole list is replaced
        // rather than only the bad entries.
        if (showDashboardIds.Split(',').Any(id => !MetastoreDocument.Is<Dashboard>(id)))
        {
            var ids = session.LoadAll<Dashboard>().Where(d => d.OwnerId == null).Select(d => d.Id);
            config.NewUserShowDashboardIds = string.Join(',', ids);
            session.Store(config);
        }
    }
}

[Migration(508, "New user defaults include shared dashboards")]
class NewUserDefaultsIncludeAllSharedDashboards : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Runs without any check, overwriting whatever list was configured; dashboards "a" and "b"
        // give "a,b".
        var ids = session.LoadAll<Dashboard>().Where(d => d.OwnerId == null).Select(d => d.Id);
        var idList = string.Join(',', ids);
        
        var config = session.Load<Configuration>("configuration-current");
        config.NewUserShowDashboardIds = idList;
        session.Store(config);
    }
}
