/*
 * Reports whether a newer package version exists. UpdateAvailable stores a non-blank version
 * string and UpToDate stores none. IsUpdateAvailable returns true, with that string, only when one
 * was stored.
 */
namespace Seq.Features.Installation.Nuget;

public class PackageVersionStatus
{
    string? _newVersion;

    public static PackageVersionStatus UpdateAvailable(string newVersion)
    {
        if (string.IsNullOrWhiteSpace(newVersion))
            throw new ArgumentException("The new package version must have a value.", nameof(newVersion));

        return new PackageVersionStatus
        {
            _newVersion = newVersion
        };
    }

    public static PackageVersionStatus UpToDate()
    {
        return new PackageVersionStatus();
    }

    public bool IsUpdateAvailable(out string? newVersion)
    {
        newVersion = _newVersion;
        return _newVersion != null;
    }
}
