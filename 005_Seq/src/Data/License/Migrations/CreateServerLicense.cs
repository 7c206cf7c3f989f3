/*
 * Creates an empty license document under the fixed ServerLicenseId only when none exists, so
 * later runs leave an existing license untouched.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.License.Migrations;

[Migration(10, "Create the server license")]
// ReSharper disable once UnusedType.Global
class CreateServerLicense : IMigration
{
    public void Apply(DocumentSession session)
    {
        if (session.TryLoad<License>(License.ServerLicenseId, out _)) return;
        var license = new License
        {
            Id = License.ServerLicenseId
        };
        session.Store(license);
    }
}
