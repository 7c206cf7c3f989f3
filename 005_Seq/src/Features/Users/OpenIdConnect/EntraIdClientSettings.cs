/*
 * Validates raw Microsoft Entra ID sign-in values and turns them into immutable client settings,
 * or into one user-facing error message. TryRead checks the tenant and client ids and checks the
 * authority host against the trusted list. It then maps that host to its network and credential
 * hosts and hands off to TryCreateCredential, which builds one credential kind from the configured
 * type. Every check returns at the first failure, so only the earliest problem is reported.
 * Normalize trims values and turns blank ones into null, and the private constructor leaves
 * TryRead as the only way to get an instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Seq.Features.Users.OpenIdConnect.Credentials;
using Seq.Util;

namespace Seq.Features.Users.OpenIdConnect;

/// <summary>
///     The Microsoft Entra ID client settings.
/// </summary>
sealed class EntraIdClientSettings
{
    EntraIdClientSettings(
        string authorityHost,
        string credentialHost,
        string tenantId,
        string clientId,
        OpenIdConnectCredential credential)
    {
        AuthorityHost = authorityHost;
        CredentialHost = credentialHost;
        TenantId = tenantId;
        ClientId = clientId;
        Credential = credential;
    }

    /// <summary>The (normalized) Microsoft Entra ID host the sign-in flow runs against.</summary>
    public string AuthorityHost { get; }

    /// <summary>The alias of <c>AuthorityHost</c> to use when presenting the client credential, or <c>AuthorityHost</c> itself when the authority has none.</summary>
    public string CredentialHost { get; }

    /// <summary>
    /// Trimmed and never blank, because TryRead rejects a blank tenant id before construction.
    /// </summary>
    public string TenantId { get; }

    public string ClientId { get; }

    /// <summary>
    /// One of six concrete credential kinds, chosen in TryCreateCredential; the profile checks for
    /// ClientSecretCredential to decide whether a stored client key is being ignored.
    /// </summary>
    public OpenIdConnectCredential Credential { get; }

    /// <remarks>
    ///     <paramref name="getEnvironmentVariable"/> reads the environment variables named by the configured credential type.
    /// </remarks>
    public static bool TryRead(
        RawEntraIdClientSettings values,
        EntraIdTrustedAuthorities trustedAuthorities,
        [NotNullWhen(true)] out EntraIdClientSettings? clientSettings,
        [NotNullWhen(false)] out string? error,
        Func<string, string?>? getEnvironmentVariable = null)
    {
        // Null arguments are programming errors and throw, unlike missing configuration values,
        // which come back as an error message.
        if (values == null) throw new ArgumentNullException(nameof(values));
        if (trustedAuthorities == null) throw new ArgumentNullException(nameof(trustedAuthorities));

        // Assigned up front so that every failing return leaves the settings null.
        clientSettings = null;

        // A whitespace-only tenant id counts as missing.
        var tenantId = Normalize(values.TenantId);
        if (tenantId == null)
        {
            error = "The directory (tenant) id is required.";
            return false;
        }

        var clientId = Normalize(values.ClientId);
        if (clientId == null)
        {
            error = "The application (client) id is required.";
            return false;
        }

        // A blank authority falls back to the default, so "  " becomes login.microsoftonline.com.
        var authorityHost = Normalize(values.Authority) ?? EntraIdOpenIdConnectProviderProfile.DefaultAuthority;

        // credentials are only sent to the built-in Microsoft authorities, and to authorities that the administrator
        // has explicitly added as trusted.
        if (!trustedAuthorities.IsTrusted(authorityHost))
        {
            error = $"The configured authority is not a recognized Microsoft Entra ID host. If it's operated by Microsoft, add it to the `{EntraIdTrustedAuthorities.AdditionalTrustedAuthoritiesSettingName}` server setting (environment variable `{EntraIdTrustedAuthorities.AdditionalTrustedAuthoritiesEnvironmentVariable}`), and restart Seq.";
            return false;
        }

        // sign-in runs against the authority's network host, which may differ from the configured host.
        authorityHost = EntraIdTrustedAuthorities.GetNetworkHost(authorityHost);

        // From here on the mapped network host is used, so the token exchange audience and
        // credential host are looked up for it. For example, login.usgovcloudapi.net becomes
        // login.microsoftonline.us, which still yields the US Government audience. A null lookup
        // delegate falls back to the process environment.
        if (!TryCreateCredential(values, authorityHost, getEnvironmentVariable ?? Environment.GetEnvironmentVariable, out var credential, out error))
            return false;

        // For sts.windows.net the network host stays the same while the credential host becomes
        // login.windows.net. Hosts with no built-in entry, including administrator-added ones, are
        // used as both.
        clientSettings = new EntraIdClientSettings(
            authorityHost,
            // the client credential may be presented to a different alias of the authority host
            EntraIdTrustedAuthorities.GetCredentialHost(authorityHost),
            tenantId: tenantId,
            clientId: clientId,
            credential: credential);

        return true;
    }

    static bool TryCreateCredential(
        RawEntraIdClientSettings values,
        string authorityHost,
        Func<string, string?> getEnvironmentVariable,
        [NotNullWhen(true)] out OpenIdConnectCredential? credential,
        [NotNullWhen(false)] out string? error)
    {
        credential = null;

        // A blank credential type defaults to client secret.
        var configuredType = Normalize(values.CredentialType)
                             ?? EntraIdOpenIdConnectProviderProfile.CredentialTypes.ClientSecret;

        // Matching is exact and case-sensitive, so "clientsecret" is rejected; a null result means
        // no entry matched.
        var credentialType = Array.Find(
            EntraIdOpenIdConnectProviderProfile.CredentialTypes.All,
            t => t == configuredType);
        if (credentialType == null)
        {
            // Lists the types in the order of CredentialTypes.All.
            error = $"The credential type must be one of {string.Join(", ", EntraIdOpenIdConnectProviderProfile.CredentialTypes.All)}.";
            return false;
        }

        switch (credentialType)
        {
            case EntraIdOpenIdConnectProviderProfile.CredentialTypes.ClientSecret:
            {
                // The delegate is invoked only for this credential type, so the stored secret is
                // read only when it will be used; the value is not trimmed.
                var clientSecret = values.ReadClientSecret();
                if (clientSecret == null || string.IsNullOrWhiteSpace(clientSecret))
                {
                    error = "The client secret is required.";
                    return false;
                }

                credential = new ClientSecretCredential(clientSecret);
                break;
            }

            case EntraIdOpenIdConnectProviderProfile.CredentialTypes.SignedAssertionFromManagedIdentity:
                // The audience comes only from the built-in table, keyed by the mapped host.
                // Administrator-added authorities, and built-in hosts with no audience such as
                // login-us.microsoftonline.com, fail here.
                if (!EntraIdTrustedAuthorities.TryGetManagedIdentityTokenExchangeAudience(authorityHost, out var tokenExchangeAudience))
                {
                    error = "Managed identity credentials aren't supported with the configured authority, because its token exchange audience isn't known; use a certificate or a federated token file instead.";
                    return false;
                }

                // The managed identity client id is passed as configured, without normalizing, and
                // may be null.
                credential = new ManagedIdentitySignedAssertionCredential(
                    values.ManagedIdentityClientId,
                    tokenExchangeAudience);
                break;

            case EntraIdOpenIdConnectProviderProfile.CredentialTypes.SignedAssertionFile:
                // A blank variable counts as unset; the file path is trimmed.
                var federatedTokenFile = Normalize(getEnvironmentVariable(EntraIdOpenIdConnectProviderProfile.FederatedTokenFileEnvironmentVariable));
                if (federatedTokenFile == null)
                {
                    error = $"The `{EntraIdOpenIdConnectProviderProfile.FederatedTokenFileEnvironmentVariable}` environment variable is not set on the Seq server.";
                    return false;
                }

                credential = new SignedAssertionFileCredential(federatedTokenFile);
                break;

            case EntraIdOpenIdConnectProviderProfile.CredentialTypes.CertificateFile:
                // Needs no configured value; the certificate is located by the fixed file name
                // prefix.
                credential = new ClientCertificateFileCredential(EntraIdOpenIdConnectProviderProfile.ClientCertificateFileNamePrefix);
                break;

            case EntraIdOpenIdConnectProviderProfile.CredentialTypes.CertificateThumbprint:
                // Checked separately so that a missing thumbprint and a malformed one get
                // different messages; the untrimmed value is then passed on for normalizing.
                if (Normalize(values.ClientCertificateThumbprint) == null)
                {
                    error = "The certificate thumbprint is required.";
                    return false;
                }

                var thumbprint = ClientCertificateThumbprintCredential.NormalizeThumbprint(values.ClientCertificateThumbprint);
                if (thumbprint == null)
                {
                    error = "The certificate thumbprint must be the certificate's 40-digit hexadecimal SHA-1 thumbprint.";
                    return false;
                }

                credential = new ClientCertificateThumbprintCredential(thumbprint);
                break;

            case EntraIdOpenIdConnectProviderProfile.CredentialTypes.CertificateSubject:
                var subject = Normalize(values.ClientCertificateSubject);
                if (subject == null)
                {
                    error = "The certificate subject is required.";
                    return false;
                }

                // Only a trimmed, non-blank subject reaches the format check.
                if (!Seq.Features.Certificates.WindowsCertificateStore.IsWellFormedSubject(subject))
                {
                    error = "The certificate subject must be a common name, such as `seq.example.com`, or a distinguished name, such as `CN=seq.example.com, O=Example`.";
                    return false;
                }

                credential = new ClientCertificateSubjectCredential(subject);
                break;

            default:
                // Each of the six entries in CredentialTypes.All has a case above, so this only
                // runs if a type is added to All without a matching case.
                throw new UnreachableBranchException();
        }

        error = null;
        return true;
    }

    static string? Normalize(string? value)
    {
        // For example, "  abc " becomes "abc", while null, "" and "   " all become null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
