/*
 * Migration 10 stores the hosted app record for the in-process watch reactor under a fixed id. The
 * record declares one non-optional setting, WatchId.
 */
using System.Net.Mail;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Seq.Apps;
using Seq.Server.Data.Documents;
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Watches;

namespace Seq.Server.Data.Documents.Watches.Migrations
{
    [Migration(10, "Install the watches app")]
    public class InstallWatchReactor : IMigration
    {
        public void Apply(DraritroSession session)
        {
            var app = new HostedApp("Watches", typeof(WatchReactor).FullName)
            {
                Id = "hostedapp-watches",
                IsInProcess = true,
                AvailableSettings =
                {
                    new AppSetting("WatchId", false)
                }
            };

            session.Store(app.Id, app);
        }
    } 
}
