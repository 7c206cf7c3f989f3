/*
 * Handles local-account hooks while OpenID Connect is active: no local passwords are kept and
 * direct login always throws.
 */
using System;
using System.Threading.Tasks;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Security;

namespace Seq.Server.Features.Users.OpenIdConnect;

class OpenIdConnectLocalUserAuthenticator : ILocalUserAuthenticator
{
    public bool ManagesPasswordChanges => false;

    public bool MustUpgradeHash(User user)
    {
        return false;
    }

    public void SetPassword(User user, string newPassword, bool stageLocalPassword, bool isPasswordUnchanged)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));

        // The new password is discarded and any stored password removed.
        user.Password = null;
    }

    public Task<User> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, string username, string password, UserAllocator allocator)
    {
        throw new InvalidOperationException("Users cannot be directly logged in when OpenID Connect authentication is enabled.");
    }
}
