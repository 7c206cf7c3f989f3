/*
 * Migration that fills the configuration's list of signal ids shown to new users with the ids of
 * signals described as "Automatically created", joined by commas.
 */
using System.Linq;
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Settings;
using Seq.Server.Data.Documents.Signals;

namespace Seq.Server.Data.Documents.Users.Migrations
{
    [Migration(429, "Show built-in signals to new users upon creation")]
    class ShowDefaultSignalsToNewUsers : IMigration
    {
        public void Apply(DraritroSession session)
        {
            var configuration = session.Load<Configuration>("configuration-current");
            // An existing non-blank value is kept as it is.
            if (!string.IsNullOrWhiteSpace(configuration.NewUserShowSignalIds))
                return;

            var defaultSignalIds = session.LoadAll<Signal>()
                .Where(s => s.Description == "Automatically created")
                .Select(s => s.Id)
                .ToArray();

            // With no matching signals, the configuration is left untouched.
            if (defaultSignalIds.Any())
            {
                configuration.NewUserShowSignalIds = string.Join(",", defaultSignalIds);
                session.Update(configuration, true);
            }
        }
    }
}
