/*
 * A version-specific migration that loads the stored server license, parses it, and warns when its
 * upgrade period does not cover the running build; on a mismatch, logging is its only action.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Events;
using Seq.Server.Features.Licensing;
using Serilog;

namespace Seq.Server.Data.License.Migrations
{
    [Migration(199, "Ensure the license supports this version", IsVersionSpecific = true)]
    class EnsureLicenseCoversUpgrade : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var store = session.Load<License>(License.ServerLicenseId);
            // Without stored license text there is nothing to compare, so the migration ends here.
            if (store.LicenseText == null)
                return;
            
            var license = LicenseParser.ParseAndValidate(store.LicenseText);
            if (!LicenseStatus.CoversCurrentBuild(license))
            {
                Log.Warning("The license includes updates until {0}, but this Seq release is dated {1}.", license.UpgradeUntilUtc, LicenseStatus.BuildTimestampUtc);
            }
        }
    }
}
