/*
 * Sets and checks local user passwords. Authenticate verifies a username and password within a
 * document session, given an audit log, the requesting principal and a user allocator.
 * MustUpgradeHash reports whether a stored hash needs replacing.
 */
using System.Threading.Tasks;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Security;
using Seq.Metastore;

namespace Seq.Features.Users;

interface ILocalUserAuthenticator
{
    void SetPassword(User user, string newPassword, bool stageLocalPassword, bool isPasswordUnchanged = false);
    Task<User> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, string username, string password, UserAllocator allocator);
    bool ManagesPasswordChanges { get; }
    bool MustUpgradeHash(User user);
}
