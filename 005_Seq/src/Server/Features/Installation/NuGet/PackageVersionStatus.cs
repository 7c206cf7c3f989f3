/*
 * Result of a version check, built only through UpToDate or UpdateAvailable; UpdateAvailable
 * rejects a blank version. IsUpdateAvailable returns true exactly when a version string is held
 * and passes that string out, or null when up to date.
 */
using System;

namespace Seq.Server.Features.Installation.NuGet
{
    public class PackageVersionStatus
    {
        string _newVersion;

        public static PackageVersionStatus UpdateAvailable(string newVersion)
        {
            if (string.IsNullOrWhiteSpace(newVersion))
                throw new ArgumentException("The new package version must have a value.", nameof(newVersion));

            return new PackageVersionStatus {_newVersion = newVersion};
        }

        public static PackageVersionStatus UpToDate()
        {
            return new PackageVersionStatus();
        }

        public bool IsUpdateAvailable(out string newVersion)
        {
            newVersion = _newVersion;
            return _newVersion != null;
        }
    }
}
