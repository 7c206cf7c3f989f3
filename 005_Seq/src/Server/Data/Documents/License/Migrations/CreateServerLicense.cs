/*
 * Migration that makes sure a license document exists under ServerLicenseId. When none is found it
 * stores one with null LicenseText, meaning there is no license to validate.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.License.Migrations
{
    [Migration(10, "Create the server license")]
    public class CreateServerLicense : IMigration
    {
        public void Apply(DraritroSession session)
        {
            if (session.TryLoad<License>(License.ServerLicenseId, out var license))
                return;

            license = new License
            {
                Id = License.ServerLicenseId
            };
            session.Store(license.Id, license);
        }
    }
}
