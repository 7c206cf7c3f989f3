/*
 * Writes the current UTC time to the configuration's MEqMTWriteFixAppliedAt setting, as a string
 * in the round-trip "o" format.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(610, "Timestamp the `@m = @mt` optimization removal")]
class TimestampMEqMTWriteFixApplied : IMigration
{
    public void Apply(DocumentSession session)
    {
        var settings = session.Load<Configuration>("configuration-current");
        settings.MEqMTWriteFixAppliedAt = DateTime.UtcNow.ToString("o");
        session.Store(settings);
    }
}
