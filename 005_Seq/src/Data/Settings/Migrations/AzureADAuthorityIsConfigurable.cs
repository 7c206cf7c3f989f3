/*
 * Migration that copies the Azure AD authority from the API configuration into the stored current
 * configuration, only when the authentication provider is "Azure Active Directory".
 */
using Seq.Config;
using Seq.Metastore.Migration;
using System;

namespace Seq.Data.Settings.Migrations;

[Migration(605, "Make Azure Active Directory authority runtime-configurable")]
class AzureADAuthorityIsConfigurable : IMigration
{
    private readonly SeqApiConfig _apiConfig;

    public AzureADAuthorityIsConfigurable(SeqApiConfig apiConfig)
    {
        _apiConfig = apiConfig ?? throw new ArgumentNullException(nameof(apiConfig));
    }

    public void Apply(Metastore.DocumentSession session)
    {
        var configuration = session.Load<Configuration>(Configuration.CurrentConfigurationId);

        if (configuration.AuthenticationProvider == "Azure Active Directory")
        {
            // Written by raw key because Configuration has no property of this name;
            // "login.windows.net" is used when there is no Aad section or it has no authority.
            configuration.Items["AzureADAuthority"] = _apiConfig.Aad?.Authority ?? "login.windows.net";
            session.Store(configuration);
        }
    }
}
