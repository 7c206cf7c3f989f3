/*
 * Declares local user authentication: setting a user's password with a staging flag, checking a
 * username and password asynchronously within a document session, reporting whether password
 * changes are handled, and whether a stored hash needs upgrading.
 */
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Security;

namespace Seq.Server.Features.Users;

interface ILocalUserAuthenticator
{
    void SetPassword(User user, string newPassword, bool stageLocalPassword, bool isPasswordUnchanged = false);

    Task<User> Authenticate(
        IAuditLog auditLog,
        ISeqPrincipal requestingPrincipal,
        DocumentSession session,
        string username,
        string password,
        UserAllocator allocator);

    bool ManagesPasswordChanges { get; }
    bool MustUpgradeHash(User user);
}
