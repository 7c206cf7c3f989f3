/*
 * When authentication is on and the legacy AD domain setting has a value, renames each Active
 * Directory or provider-less user to a domain-qualified username and marks that user as Active
 * Directory. It then switches the configuration's provider to Active Directory.
 */
using System;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Seq.Server.Features.Users.ActiveDirectory;
using Serilog;

namespace Seq.Server.Data.Users.Migrations;

[Migration(340, "Map user accounts to the default AD domain, if one is configured")]
class MoveUserAccountsToDefaultADDomain : IMigration
{
    const string LegacyDomainSetting = "ActiveDirectoryAuthenticationDomain";

    public void Apply(DocumentSession session)
    {
        var config = session.Load<Settings.Configuration>("configuration-current");
        // Disabled authentication, an absent setting or a blank value each end the migration with
        // nothing changed.
        if (!config.IsAuthenticationEnabled ||
            !config.Items.TryGetValue(LegacyDomainSetting, out var domainSetting) ||
            string.IsNullOrWhiteSpace((string?)domainSetting))
        {
            return;
        }

        // The setting is trimmed, so surrounding whitespace does not end up in usernames.
        var defaultAdDomain = ((string)domainSetting!).Trim();
        Log.Information("Mapping AD and non-provider-specific accounts to domain {Domain}", defaultAdDomain);

        foreach (var user in session.LoadAll<User>())
        {
            // A user whose provider is blank is treated as Active Directory and renamed.
            if (!string.IsNullOrWhiteSpace(user.AuthProvider) &&
                user.AuthProvider != "Active Directory")
            {
                Log.Information("Skipping user {UserId} ({Username})", user.Id, user.Username);
                continue;
            }

            var newUsername = DomainUsername.Format(defaultAdDomain, user.Username);
            Log.Information("Renaming user {UserId} from {OldUsername} to {NewUsername}", user.Id, user.Username, newUsername);
            user.Username = newUsername;
            user.AuthProvider = "Active Directory";
            session.Store(user);
        }

        // This is reached only when a domain was found, so otherwise the configuration keeps its
        // provider.
        config.AuthenticationProvider = "Active Directory";
        session.Store(config);
    }
}
