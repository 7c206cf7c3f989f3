/*
 * Migration that, when authentication is enabled and a legacy domain setting holds a non-blank
 * value, rewrites usernames through DomainUsername.Format with that domain and marks those users
 * as Active Directory accounts. Users tied to another provider are left alone and logged. It then
 * turns on Active Directory authentication in the current configuration.
 */
using System.Linq;
using Draritro;
using Draritro.Migration;
using Serilog;
using Seq.Server.Data.Documents.Settings;
using Seq.Server.Features.Users.ActiveDirectory;

namespace Seq.Server.Data.Documents.Users.Migrations
{
    [Migration(340, "Map user accounts to the default AD domain, if one is configured")]
    public class MoveUserAccountsToDefaultADDomain : IMigration
    {
        const string LegacyDomainSetting = "ActiveDirectoryAuthenticationDomain";

        public void Apply(DraritroSession session)
        {
            var settings = session.Load<Configuration>("configuration-current");
            // With authentication off, nothing changes, including the configuration flag.
            if (!settings.IsAuthenticationEnabled)
                return;

            if (!settings.Items.TryGetValue(LegacyDomainSetting, out var domainValue) ||
                string.IsNullOrWhiteSpace((string?) domainValue))
            {
                return;
            }

            // The domain is trimmed, so surrounding spaces never reach usernames.
            var domain = ((string) domainValue).Trim();
            Log.Information("Mapping AD and non-provider-specific accounts to domain {Domain}", domain);

            foreach (var user in session.LoadAll<User>())
            {
                // Users with no provider and those already on Active Directory are both converted;
                // any other provider is skipped.
                if (!string.IsNullOrWhiteSpace(user.AuthProvider) &&
                    user.AuthProvider != "Active Directory")
                {
                    Log.Information("Skipping user {UserId} ({Username})", user.Id, user.Username);
                    continue;
                }

                var newUsername = DomainUsername.Format(domain, user.Username);
                Log.Information("Renaming user {UserId} from {OldUsername} to {NewUsername}", user.Id, user.Username,
                    newUsername);

                user.Username = newUsername;
                user.AuthProvider = "Active Directory";
                session.Update(user);
            }

            // Set only after every user has been processed, and only when a domain was found.
            settings.IsActiveDirectoryAuthentication = true;
            session.Update(settings);
        }
    }
}
