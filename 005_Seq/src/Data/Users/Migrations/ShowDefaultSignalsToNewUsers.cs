/*
 * Migration that, when no new-user signal list is configured, fills it with the comma-joined ids
 * of signals described as "Automatically created".
 */
using System.Linq;
using Seq.Data.Settings;
using Seq.Data.Signals;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;

namespace Seq.Data.Users.Migrations;

[Migration(429, "Show built-in signals to new users upon creation")]
class ShowDefaultSignalsToNewUsers : IMigration
{
    public void Apply(DocumentSession session)
    {
        var config = session.Load<Configuration>("configuration-current");
        // An existing non-blank setting is left as it is.
        if (!string.IsNullOrWhiteSpace(config.NewUserShowSignalIds))
            return;
        
        var defaultSignals = session.LoadAll<Signal>()
            .Where(s => s.Description == "Automatically created")
            .Select(s => s.Id)
            .ToArray();
        
        // With no matching signals, the configuration is not stored.
        if (!defaultSignals.Any())
            return;
        
        config.NewUserShowSignalIds = string.Join(",", defaultSignals);
        session.Store(config);
    }
}
