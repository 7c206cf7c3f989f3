/*
 * A migration that seeds three default signals from embedded JSON resources, but only when the
 * store holds no signals yet. Each signal is imported under a fixed document id.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Signals;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(333, "Configure default signals")]
class CreateDefaultSignals : IMigration
{
    public const string Description = "Automatically created";

    public void Apply(DocumentSession session)
    {
        // Any existing signal, even one, skips seeding entirely, so user-defined signals are never
        // joined by defaults.
        var existing = session.LoadAll<Signal>().FirstOrDefault();
        if (existing != null) return;

        session.Import("signal-m33301", LoadJson("Errors"));
        session.Import("signal-m33302", LoadJson("Warnings"));
        session.Import("signal-m33303", LoadJson("Exceptions"));
    }

    static string LoadJson(string name)
    {
        // Resolves names such as "Seq.Resources.Errors.json". A missing resource throws
        // InvalidOperationException before any read.
        var snippetStream = typeof(CreateDefaultSignals).Assembly.GetManifestResourceStream("Seq.Resources." + name + ".json");
        using (var reader = new StreamReader(snippetStream ?? throw new InvalidOperationException("Default signals missing.")))
        {
            return reader.ReadToEnd();
        }
    }
}
