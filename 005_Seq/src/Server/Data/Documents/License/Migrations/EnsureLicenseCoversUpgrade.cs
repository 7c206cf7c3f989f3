/*
 * Version-specific migration that parses and validates the stored license text. When the license's
 * update period does not cover this build, it logs a warning and does not fail.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Features.Licensing;
using Serilog;

namespace Seq.Server.Data.Documents.License.Migrations
{
    [Migration(199, "Ensure the license supports this version", IsVersionSpecific = true)]
    public class EnsureLicenseCoversUpgrade : IMigration
    {
        public void Apply(DraritroSession session)
        {
            var license = session.Load<License>(License.ServerLicenseId);

            // Null text, as stored by CreateServerLicense, skips validation entirely.
            if (license.LicenseText != null)
            {
                var licenseInfo = LicenseParser.ParseAndValidate(license.LicenseText);

                if (!LicenseStatusTracker.CoversCurrentBuild(licenseInfo))
                {
                    // The warning shows the license's UpgradeUntilUtc next to the build timestamp.
                    Log.Warning(
                        "The license includes updates until {0}, but this Seq release is dated {1}.",
                        licenseInfo.UpgradeUntilUtc, LicenseStatusTracker.BuildTimestampUtc);
                }
            }
        }
    }
}
