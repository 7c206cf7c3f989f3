/*
 * Holds the settings the install script consumes, rejecting a null listen URI list or storage path
 * and any HTTP.sys certificate thumbprint combined with Kestrel hosting.
 */
using System;

namespace Seq.Administration.Scripting;

class InstallScriptArgs
{
    /// <summary>
    /// Joined with commas for --listen; when a thumbprint is set, each entry is also parsed as an
    /// absolute URI.
    /// </summary>
    public string[] ListenUris { get; }

    public string StoragePath { get; }
        
    public bool SkipAuth { get; }

    /// <summary>
    /// Trimmed and stored as the first-run admin whenever SkipAuth is false.
    /// </summary>
    public string? AdminUsername { get; }

    public string? AdminPassword { get; }
        
    public bool UseDefaultServiceAccount { get; }

    public bool UseKestrel { get; }

    public string? HttpSysCertificateThumbprint { get; }

    public InstallScriptArgs(
        string[] listenUris,
        string storagePath,
        bool skipAuth,
        string? adminUsername,
        string? adminPassword,
        bool useDefaultServiceAccount,
        bool useKestrel,
        string? httpSysCertificateThumbprint)
    {
        // Checked before the null checks, so this conflict is reported even when listenUris or
        // storagePath is also null.
        if (useKestrel && httpSysCertificateThumbprint != null)
        {
            throw new ArgumentException("HTTP.sys certificate thumbprint cannot be specified when hosting with Kestrel.");
        }
        
        ListenUris = listenUris ?? throw new ArgumentNullException(nameof(listenUris));
        StoragePath = storagePath ?? throw new ArgumentNullException(nameof(storagePath));
        SkipAuth = skipAuth;
        AdminUsername = adminUsername;
        AdminPassword = adminPassword;
        UseDefaultServiceAccount = useDefaultServiceAccount;
        UseKestrel = useKestrel;
        HttpSysCertificateThumbprint = httpSysCertificateThumbprint;
    }
}
