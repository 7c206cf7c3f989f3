/*
 * Migration 429 fills NewUserShowSignalIds with the comma-joined ids of signals described
 * "Automatically created". It leaves a non-blank existing value alone and stores nothing when no
 * such signal exists.
 */
using System.Linq;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Signals;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Users.Migrations;

[Migration(429, "Show built-in signals to new users upon creation")]
class ShowDefaultSignalsToNewUsers : IMigration
{
    public void Apply(DocumentSession session)
    {
        var config = session.Load<Configuration>("configuration-current");
        if (!string.IsNullOrWhiteSpace(config.NewUserShowSignalIds))
            return;

        var systemSignalIds = session.LoadAll<Signal>()
            .Where(s => s.Description == "Automatically created")
            .Select(s => s.Id)
            .ToArray();

        if (!systemSignalIds.Any())
            return;

        // For example, two matching ids "a" and "b" are stored as "a,b".
        config.NewUserShowSignalIds = string.Join(",", systemSignalIds!);
        session.Store(config);
    }
}
