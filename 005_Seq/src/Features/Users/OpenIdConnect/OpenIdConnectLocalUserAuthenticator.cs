/*
 * Fills the local user authenticator role while OpenID Connect sign-in is enabled. It manages no
 * passwords and needs no hash upgrades; setting a password clears it, and direct username and
 * password login always throws.
 */
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Security;
using Seq.Metastore;

namespace Seq.Features.Users.OpenIdConnect;

class OpenIdConnectLocalUserAuthenticator : ILocalUserAuthenticator
{
    public bool ManagesPasswordChanges => false;

    // ReSharper disable once UnusedParameter.Global
    public bool MustUpgradeHash(User user)
    {
        return false;
    }

    public void SetPassword(User user, string? newPassword, bool stageLocalPassword, bool isPasswordUnchanged)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        // The new password and both flags are ignored; any stored password is cleared.
        user.Password = null;
    }

    public Task<User?> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, string username, string? password, UserAllocator allocator)
    {
        throw new InvalidOperationException("Users cannot be directly logged in when OpenID Connect authentication is enabled.");
    }
}
