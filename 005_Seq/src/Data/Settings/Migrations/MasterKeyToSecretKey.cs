/*
 * Copies the legacy MasterKeyIsBackedUp flag into SecretKeyIsBackedUp, using false when the legacy
 * key is absent.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(701, "Update stored setting names")]
class MasterKeyToSecretKey : IMigration
{
    public void Apply(DocumentSession session)
    {
        var settings = session.Load<Configuration>("configuration-current");
        settings.SecretKeyIsBackedUp = settings.Get("MasterKeyIsBackedUp", false);
        session.Store(settings);
    }
}
