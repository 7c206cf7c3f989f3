using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Server.Features.Licensing;
using Seq.Server.Web;

namespace Seq.Server.Features.Users;

class UserAllocator
{
    readonly LicenseStatusTracker _licenseStatus;

    public UserAllocator(LicenseStatusTracker licenseStatus)
    {
        _licenseStatus = licenseStatus ?? throw new ArgumentNullException(nameof(licenseStatus));
    }

    /// <summary>
    /// Create a new user instance that's available to use. Not yet stored.
    /// </summary>
    /// <param name="username">The username to allocate to the user</param>
    /// <param name="session">Used for validation/licensing purposes</param>
    /// <exception cref="BadRequestException">If the account would exceed the license user count, or the username is not available.</exception>
    public User Allocate(string username, DocumentSession session)
    {
        // Usernames are trimmed and lower-cased before the availability check, so "  Alice " and
        // "alice" allocate the same name.
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentNullException(nameof(username));
        
        username = username.Trim().ToLowerInvariant();

        // There's a potential race condition here, but we'll just go with it.
        var allUsers = session.LoadAll<User>().ToList();
        
        // The count covers every stored user, so with 5 licensed users a sixth allocation throws;
        // a null LicensedUsers means no limit.
        if (_licenseStatus.LicensedUsers is { } licensedUsers && licensedUsers <= allUsers.Count)
            throw new BadRequestException("The current license doesn't allow this user to be created.", HttpStatusCode.BadRequest);

        EnsureAvailable(username, allUsers);
        return new User(username);
    }

    public static void EnsureAvailable(string username, IEnumerable<User> allUsers)
    {
        // Case-insensitive so names stored before normalisation still collide with the lower-cased
        // candidate.
        if (allUsers.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            throw new BadRequestException("The username is already taken.", HttpStatusCode.BadRequest);
    }
}
