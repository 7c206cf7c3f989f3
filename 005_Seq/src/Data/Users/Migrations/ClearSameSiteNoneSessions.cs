using Seq.Data.Settings;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Users.Migrations;

/// <summary>
/// Users will need to log in again, but their sessions will require OIDC revalidation.
/// </summary>
[Migration(20250211, "Clear Entra ID/OIDC sessions")]
public class ClearSameSiteNoneSessions : IMigration
{
    public void Apply(DocumentSession session)
    {
        var config = session.Load<Configuration>("configuration-current");
        // Leaves sessions in place when there is no provider or the provider is Active Directory;
        // otherwise removes every session.
        if (config.AuthenticationProvider == null || config.AuthenticationProvider == "Active Directory")
            return;

        foreach (var authSession in session.LoadAll<AuthSession>())
        {
            session.Remove<AuthSession>(authSession.Id);
        }
    }
}
