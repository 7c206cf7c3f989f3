using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Config;
using Seq.Config.Overrides;

namespace Seq.Features.Users.OpenIdConnect;

/// <summary>
///     Keeps Seq from sending Microsoft Entra ID client credentials to an arbitrary endpoint, while allowing the
///     administrator to extend this list, if needed, for clouds like Microsoft Azure Government and Microsoft Azure
///     China, and since this is a configurable setting, future additions in Microsoft Azure operated clouds.
/// </summary>
sealed class EntraIdTrustedAuthorities
{
    public const string AdditionalTrustedAuthoritiesSettingName = "entra.additionalTrustedAuthorities";

    /// <summary>The managed identity token exchange audiences.</summary>
    const string PublicCloudTokenExchangeAudience = "api://AzureADTokenExchange";
    const string USGovernmentTokenExchangeAudience = "api://AzureADTokenExchangeUSGov";
    const string ChinaTokenExchangeAudience = "api://AzureADTokenExchangeChina";

    /// <summary>
    /// Holds the built-in hosts plus the administrator's additions, compared case-insensitively.
    /// </summary>
    readonly HashSet<string> _trusted;

    public EntraIdTrustedAuthorities(SeqEntraConfig config)
        : this((config ?? throw new ArgumentNullException(nameof(config))).AdditionalTrustedAuthorities)
    {
    }

    public EntraIdTrustedAuthorities(IEnumerable<string> additionalTrustedAuthorities)
    {
        if (additionalTrustedAuthorities == null) throw new ArgumentNullException(nameof(additionalTrustedAuthorities));

        // Added entries are trimmed, blanks are dropped, and duplicates of built-in hosts
        // collapse. Added hosts have no BuiltIn entry, so they get no token exchange audience, and
        // their network and credential host is the host itself.
        _trusted = new HashSet<string>(
            BuiltIn.Keys.Concat(
                additionalTrustedAuthorities
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Select(a => a.Trim())),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null TokenExchangeAudience means managed identity credentials can't be used with that
    /// host. A null CredentialHost or NetworkHost means the host itself is used.
    /// </summary>
    static IReadOnlyDictionary<string, BuiltInAuthority> BuiltIn { get; } =
        new Dictionary<string, BuiltInAuthority>(StringComparer.OrdinalIgnoreCase)
        {
            // Microsoft Azure public endpoints:
            ["login.microsoftonline.com"] = new(TokenExchangeAudience: PublicCloudTokenExchangeAudience),
            ["login.microsoft.com"] = new(TokenExchangeAudience: PublicCloudTokenExchangeAudience),
            ["login.windows.net"] = new(TokenExchangeAudience: PublicCloudTokenExchangeAudience),
            ["sts.windows.net"] = new(TokenExchangeAudience: PublicCloudTokenExchangeAudience, CredentialHost: "login.windows.net"),

            // Microsoft Azure Government endpoints:
            ["login.microsoftonline.us"] = new(
                TokenExchangeAudience: USGovernmentTokenExchangeAudience),
            ["login.usgovcloudapi.net"] = new(
                TokenExchangeAudience: USGovernmentTokenExchangeAudience,
                NetworkHost: "login.microsoftonline.us"),
            ["login-us.microsoftonline.com"] = new(TokenExchangeAudience: null),

            // Microsoft Azure China endpoints:
            ["login.partner.microsoftonline.cn"] = new(TokenExchangeAudience: ChinaTokenExchangeAudience),
            ["login.chinacloudapi.cn"] = new(TokenExchangeAudience: ChinaTokenExchangeAudience),

            // sovereign cloud endpoints:
            ["login.sovcloud-identity.fr"] = new(TokenExchangeAudience: null),
            ["login.sovcloud-identity.de"] = new(TokenExchangeAudience: null),
            ["login.sovcloud-identity.sg"] = new(TokenExchangeAudience: null)
        };

    /// <summary>
    /// Trusts the built-in hosts and nothing else.
    /// </summary>
    public static EntraIdTrustedAuthorities BuiltInOnly { get; } = new EntraIdTrustedAuthorities(Array.Empty<string>());

    sealed record BuiltInAuthority(string? TokenExchangeAudience, string? CredentialHost = null, string? NetworkHost = null);

    public static string AdditionalTrustedAuthoritiesEnvironmentVariable { get; } =
        EnvironmentOverrides.ToEnvironmentVariableName(AdditionalTrustedAuthoritiesSettingName);

    /// <summary>
    /// A null host is reported as untrusted rather than throwing.
    /// </summary>
    public bool IsTrusted(string authorityHost) => authorityHost != null && _trusted.Contains(authorityHost);

    /// <summary>Returns the managed identity token exchange audience, if applicable, for <paramref name="authorityHost"/> - some trusted endpoints have no managed identity audience to present.</summary>
    public static bool TryGetManagedIdentityTokenExchangeAudience(string authorityHost, [NotNullWhen(true)] out string? tokenExchangeAudience)
    {
        if (authorityHost == null) throw new ArgumentNullException(nameof(authorityHost));

        // Only built-in hosts can supply an audience, so an administrator-added host always
        // returns false.
        tokenExchangeAudience = BuiltIn.GetValueOrDefault(authorityHost)?.TokenExchangeAudience;
        return tokenExchangeAudience != null;
    }

    public static string GetNetworkHost(string authorityHost)
    {
        if (authorityHost == null) throw new ArgumentNullException(nameof(authorityHost));

        // E.g. "login.usgovcloudapi.net" gives "login.microsoftonline.us"; any host without a
        // mapping is returned unchanged.
        return BuiltIn.GetValueOrDefault(authorityHost)?.NetworkHost ?? authorityHost;
    }

    public static string GetCredentialHost(string authorityHost)
    {
        if (authorityHost == null) throw new ArgumentNullException(nameof(authorityHost));

        // E.g. "sts.windows.net" gives "login.windows.net". Callers apply this after
        // GetNetworkHost, so the lookup uses the mapped host.
        return BuiltIn.GetValueOrDefault(authorityHost)?.CredentialHost ?? authorityHost;
    }
}
