/*
 * Copies each Azure AD setting found on the current configuration document into its Entra ID
 * counterpart and renames the stored provider value. The document is then stored back through the
 * same session.
 */
using Seq.Metastore;

namespace Seq.Data.Settings.Migrations
{
    [Migration.Migration(20240325, "Migrate Azure AD settings to Entra ID names")]
    class AzureADIsEntraID : Metastore.Migration.IMigration
    {
        public void Apply(DocumentSession session)
        {
            var configurationDoc = session.Load<Configuration>("configuration-current");
            #pragma warning disable CS0618
            // The obsolete warnings are suppressed because the migration must read the deprecated
            // Azure AD settings. A value is copied only when Get returns non-null, so a missing
            // Azure AD value never clears an Entra ID setting.
            var clientKey = configurationDoc.Get<Shared.SaltedCiphertext>(nameof(Configuration.AzureADClientKey));
            if (clientKey != null)
            {
                configurationDoc.EntraIDClientKey = clientKey;
            }

            var authority = configurationDoc.Get<string>(nameof(Configuration.AzureADAuthority));
            if (authority != null)
            {
                configurationDoc.EntraIDAuthority = authority;
            }

            var clientId = configurationDoc.Get<string>(nameof(Configuration.AzureADClientId));
            if (clientId != null)
            {
                configurationDoc.EntraIDClientId = clientId;
            }

            var tenantId = configurationDoc.Get<string>(nameof(Configuration.AzureADTenantId));
            if (tenantId != null)
            {
                configurationDoc.EntraIDTenantId = tenantId;
            }

            // Only the exact provider string is renamed; any other value is left unchanged.
            if (configurationDoc.AuthenticationProvider == "Azure Active Directory")
            {
                configurationDoc.AuthenticationProvider = "Microsoft Entra ID";
            }
            #pragma warning restore CS0618

            session.Store(configurationDoc);
        }
    }
}
