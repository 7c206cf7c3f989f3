using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Users.Migrations;

/// <summary>
/// Users will need to log in again, but their sessions will be CSRF protected.
/// </summary>
[Migration(20250808, "Clear sessions without CSRF tokens")]
public class ClearSessionsWithoutCsrfTokens : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Only sessions with a null or empty CSRF token are removed.
        foreach (var authSession in session.LoadAll<AuthSession>())
        {
            if (string.IsNullOrEmpty(authSession.CsrfToken))
            {
                session.Remove<AuthSession>(authSession.Id);
            }
        }
    }
}
