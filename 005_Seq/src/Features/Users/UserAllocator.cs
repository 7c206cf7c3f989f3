/*
 * Validates a new username against license capacity and existing names, then constructs the User
 * and returns it unsaved for the caller to store.
 */
using System.Net;
using Seq.Data.Users;
using Seq.Features.Licensing;
using Seq.Metastore;
using Seq.Web;

namespace Seq.Features.Users;

sealed class UserAllocator
{
    readonly LicenseStatusTracker _licenseStatus;
    
    public UserAllocator(LicenseStatusTracker licenseStatus)
    {
        _licenseStatus = licenseStatus ?? throw new ArgumentNullException(nameof(licenseStatus));
    }

    public User Allocate(string username, DocumentSession session)
    {
        if (String.IsNullOrWhiteSpace(username)) throw new ArgumentNullException(nameof(username));
        username = username.Trim();

        // Every stored user counts toward the limit: with LicensedUsers 5 and five users loaded, a
        // sixth is refused, while a null limit means no cap.
        var allUsers = session.LoadAll<User>().ToList();

        // Check license has capacity for another user.
        if (_licenseStatus.LicensedUsers is { } maxUsers && allUsers.Count >= maxUsers)
            throw new BadRequestException(
                "The current license doesn't allow this user to be created.",
                HttpStatusCode.BadRequest);

        EnsureAvailable(username, allUsers);
        return new User(username);
    }

    /// <summary>
    /// Comparison ignores case, so "Alice" clashes with "alice". ignoringUserId excludes the record
    /// with that id, so a user's own record isn't treated as a clash.
    /// </summary>
    public static void EnsureAvailable(string username, IEnumerable<User> allUsers, string? ignoringUserId = null)
    {
        if (allUsers.Any(u => u.Id != ignoringUserId && u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            throw new BadRequestException("The username is already taken.", HttpStatusCode.BadRequest);
    }
}
