/*
 * Imports the Spans and Logs signals under fixed ids, reusing CreateDefaultSignals.LoadJson to
 * read their embedded JSON resources.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Signals.Migrations;

[Migration(20231211, "Create tracing signals")]
class CreateTracingSignals : IMigration
{
    public void Apply(DocumentSession session)
    {
        session.Import("signal-m20231011", CreateDefaultSignals.LoadJson("Spans"));
        session.Import("signal-m20231211", CreateDefaultSignals.LoadJson("Logs"));
    }
}
