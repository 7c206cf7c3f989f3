/*
 * Migration 333 seeds three signals from JSON resources embedded in this assembly. It does this
 * only when no Signal document exists yet, so any existing signals are left as they are.
 */
using System.IO;
using System.Linq;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Signals.Migrations
{
    [Migration(333, "Configure default signals")]
    class CreateInitialSignals : IMigration
    {
        public const string Description = "Automatically created";

        public void Apply(DocumentSession session)
        {
            if (session.LoadAll<Signal>().FirstOrDefault() != null)
                return;

            session.Import("signal-m33301", LoadJson("Errors"));
            session.Import("signal-m33302", LoadJson("Warnings"));
            session.Import("signal-m33303", LoadJson("Exceptions"));
        }

        static string LoadJson(string name)
        {
            // The resource name is "Seq.Resources.<name>.json". If the resource is absent, the
            // stream is null and the StreamReader constructor throws.
            using (var reader = new StreamReader(typeof(CreateInitialSignals).Assembly.GetManifestResourceStream($"Seq.Resources.{name}.json")))
                return reader.ReadToEnd();
        }
    }
}
