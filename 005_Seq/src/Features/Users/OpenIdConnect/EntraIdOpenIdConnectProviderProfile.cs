/*
 * Supplies the Microsoft Entra ID flavour of OpenID Connect sign-in: the provider constants and
 * credential type names, the conversion of stored configuration into OpenIdConnectSettings, and
 * the lookup of email and user id claims on the signed-in principal. ReadSettings gathers the
 * Entra ID configuration values and passes validation to EntraIdClientSettings.TryRead. On failure
 * it returns unavailable settings under the same callback path; otherwise it builds full settings
 * from the validated hosts, tenant and credential.
 */
using System;
using System.Security.Claims;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Seq.Data.Settings;
using Seq.Features.Encryption;
using Seq.Features.Users.OpenIdConnect.Credentials;
using Serilog;
using Serilog.Events;

namespace Seq.Features.Users.OpenIdConnect;

partial class EntraIdOpenIdConnectProviderProfile : OpenIdConnectProviderProfile
{
    public const string ProviderName = "Microsoft Entra ID";

    /// <summary>
    /// Used when no authority is configured, both for sign-in and in the error log.
    /// </summary>
    public const string DefaultAuthority = "login.microsoftonline.com";

    /// <summary>
    ///     The callback path of the Microsoft Entra ID flow.
    /// </summary>
    public const string CallbackPath = "aad";

    /// <summary>
    /// Read only for the SignedAssertionFile credential type, where it must name the token file
    /// path.
    /// </summary>
    public const string FederatedTokenFileEnvironmentVariable = "AZURE_FEDERATED_TOKEN_FILE";

    /// <summary>
    ///     The file name prefix of Microsoft Entra ID client certificate files.
    /// </summary>
    public const string ClientCertificateFileNamePrefix = "entra-";

    public static class CredentialTypes
    {
        public const string ClientSecret = "ClientSecret";
        public const string SignedAssertionFromManagedIdentity = "SignedAssertionFromManagedIdentity";
        public const string SignedAssertionFile = "SignedAssertionFile";
        public const string CertificateFile = "CertificateFile";
        public const string CertificateThumbprint = "CertificateThumbprint";
        public const string CertificateSubject = "CertificateSubject";

        /// <summary>
        /// This order is the order shown in the invalid-type error message, and each entry needs a
        /// matching case in TryCreateCredential.
        /// </summary>
        public static readonly string[] All = new[]
        {
            ClientSecret,
            SignedAssertionFromManagedIdentity,
            SignedAssertionFile,
            CertificateFile,
            CertificateThumbprint,
            CertificateSubject
        };

        /// <summary>Whether the credential type locates a certificate in the Windows certificate store.</summary>
        public static bool IsWindowsOnly(string credentialType)
        {
            // The other four credential types return false here.
            return credentialType == CertificateThumbprint || credentialType == CertificateSubject;
        }
    }

    public override OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption, EntraIdTrustedAuthorities trustedEntraIdAuthorities)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));
        if (trustedEntraIdAuthorities == null) throw new ArgumentNullException(nameof(trustedEntraIdAuthorities));

        // ReadClientSecret is a lambda, so the stored client key is decrypted only if TryRead
        // selects the client secret type; the other values are passed raw and normalized inside
        // TryRead.
        var clientSettingsInput = new RawEntraIdClientSettings(
            Authority: configuration.EntraIdAuthority,
            TenantId: configuration.EntraIdTenantId,
            ClientId: configuration.EntraIdClientId,
            CredentialType: configuration.EntraIdCredentialType,
            ReadClientSecret: () => ReadSecret(
                encryption,
                configuration.EntraIdClientKey,
                nameof(configuration.EntraIdClientKey)),
            ClientCertificateThumbprint: configuration.EntraIdClientCertificateThumbprint,
            ClientCertificateSubject: configuration.EntraIdClientCertificateSubject,
            ManagedIdentityClientId: configuration.EntraIdManagedIdentityClientId);

        if (!EntraIdClientSettings.TryRead(clientSettingsInput, trustedEntraIdAuthorities, out var clientSettings, out var unavailableReason))
        {
            // Logs the configured authority, or the default when none is set, rather than the
            // mapped network host.
            Log.Error("Microsoft Entra ID sign-in with authority {Authority} is unavailable until the authentication settings are corrected: {UnavailableReason}",
                configuration.EntraIdAuthority ?? DefaultAuthority,
                unavailableReason);

            return OpenIdConnectSettings.Unavailable(CallbackPath, unavailableReason);
        }

        // A stored client key alongside another credential type only warns; the key is never read
        // in that case.
        if (configuration.EntraIdClientKey != null && !(clientSettings.Credential is ClientSecretCredential))
        {
            Log.Warning("An Entra ID client key is configured but will be ignored because the credential type is {CredentialType}",
                configuration.EntraIdCredentialType);
        }

        // The authority URI and the logout address both use the mapped network host, while the
        // credential host may be an alias. For example, for sts.windows.net the credential host is
        // login.windows.net.
        return new OpenIdConnectSettings(
            authority: GetAuthorityUri(clientSettings.AuthorityHost, clientSettings.TenantId),
            clientId: clientSettings.ClientId,
            credential: clientSettings.Credential,
            scopes: new[]
            {
                "openid",
                "profile",
                "email",

                // needed to get a refresh token on Microsoft Entra ID
                // https://learn.microsoft.com/en-us/entra/identity-platform/refresh-tokens
                "offline_access"
            },
            endSessionRedirectUri: "https://" + clientSettings.AuthorityHost + "/common/oauth2/logout",
            callbackPath: CallbackPath,
            metadataAddress: null,
            credentialHost: clientSettings.CredentialHost);
    }

    public static string GetAuthorityUri(string authorityHost, string tenantId) => $"https://{authorityHost}/{tenantId}/v2.0/";

    /// <summary>
    /// Falls back to preferred_username when the optional email claim is absent, and returns null
    /// when neither is present.
    /// </summary>
    public override string? FindEmailClaim(System.Security.Claims.ClaimsPrincipal claimsPrincipal) =>
        // primarily, Microsoft Entra ID can send this information:
        // https://learn.microsoft.com/en-us/entra/identity-platform/optional-claims
        claimsPrincipal.FindFirstValue("verified_primary_email")
        // sometimes they may not use optional claims, but we might get this:
        ?? claimsPrincipal.FindFirstValue("preferred_username");

    /// <summary>
    ///     Microsoft Entra ID does not send 'email_verified'; the email address found in the claims is treated as verified.
    /// </summary>
    public override bool IsEmailVerified(System.Security.Claims.ClaimsPrincipal claimsPrincipal) => true;

    /// <summary>
    /// Returns null when the principal has no object identifier claim.
    /// </summary>
    public override string? FindUniqueIdClaim(System.Security.Claims.ClaimsPrincipal claimsPrincipal) =>
        claimsPrincipal.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier");
}
