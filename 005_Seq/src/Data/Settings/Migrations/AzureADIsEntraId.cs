/*
 * Copies each legacy Azure AD setting (client key, authority, client ID and tenant ID) into its
 * Entra ID property when that setting is present. It then renames the "Azure Active Directory"
 * provider value to "Microsoft Entra ID".
 */
using Seq.Metastore;
using Seq.Data.Shared;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(20240325, "Migrate Azure AD settings to Entra ID names")]
class AzureADIsEntraId : IMigration
{
    public void Apply(DocumentSession session)
    {
        var settings = session.Load<Configuration>("configuration-current");

        // The null default means an absent legacy value leaves the Entra ID property unchanged
        // instead of overwriting it with null.
        var key = settings.Get<SaltedCiphertext?>("AzureADClientKey", null);
        if (key != null)
            settings.EntraIdClientKey = key;

        var authority = settings.Get<string?>("AzureADAuthority", null);
        if (authority != null)
            settings.EntraIdAuthority = authority;

        var clientId = settings.Get<string?>("AzureADClientId", null);
        if (clientId != null)
            settings.EntraIdClientId = clientId;

        var tenantId = settings.Get<string?>("AzureADTenantId", null);
        if (tenantId != null)
            settings.EntraIdTenantId = tenantId;
        
        // Only this exact provider string is renamed; any other provider value stays as it is.
        if (settings.AuthenticationProvider == "Azure Active Directory")
            settings.AuthenticationProvider = "Microsoft Entra ID";

        session.Store(settings);
    }
}
