/*
 * Stores the default configuration under the ID "configuration-current" unless that document
 * already exists; the later settings migrations load this same ID.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(7, "Store the default system configuration")]
class CreateCurrentConfiguration : IMigration
{
    public void Apply(DocumentSession session)
    {
        // An existing configuration is kept untouched, so running this step again does not reset
        // its settings.
        if (session.TryLoad<Configuration>("configuration-current", out var _))
            return;
        
        var config = new Configuration
        {
            Id = "configuration-current",
            IgnoreLegacyEventSchemaCompatibility = true
        };
        
        session.Store(config);
    }
}
