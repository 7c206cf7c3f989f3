/*
 * Replaces two legacy flags with explicit settings: it copies the automatic-provisioning flag,
 * chooses an authentication provider, and then removes both legacy keys.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(601, "Reorganize authentication provider settings")]
class ExplicitAuthenticationProviderSetting : IMigration
{
    public void Apply(DocumentSession session)
    {
        var settings = session.Load<Configuration>("configuration-current");

        // A missing legacy flag gives false, so automatic provisioning ends up off.
        settings.AutomaticallyProvisionAuthenticatedUsers = settings.Get("AutomaticallyGrantUserAccessToADAccounts", false);

        // Active Directory wins when its flag is set; otherwise a non-blank AzureADTenantId
        // selects Entra ID, and if neither applies the provider is left unchanged.
        if (settings.Get("IsActiveDirectoryAuthentication", false))
        {
            settings.AuthenticationProvider = "Active Directory";
        }
        else if (settings.Items.TryGetValue("AzureADTenantId", out var tenantId) && !string.IsNullOrWhiteSpace((string?)tenantId))
        {
            settings.AuthenticationProvider = "Microsoft Entra ID";
        }
        
        // The keys are removed only after the Get calls above have read them.
        settings.Items.Remove("IsActiveDirectoryAuthentication");
        settings.Items.Remove("AutomaticallyGrantUserAccessToADAccounts");

        session.Store(settings);
    }
}
