/*
 * Read view of system settings: authentication providers, backups, telemetry, password rules,
 * new-user defaults, content limits and replica count. AuthCommand's reset table and ShowCommand's
 * report read the authentication members here. Client secrets are held as SaltedCiphertext rather
 * than plain strings. Two system-notification members also have setters despite the interface's
 * read-only name.
 */
using System;
using System.Collections.Generic;
using Seq.Data.Shared;

namespace Seq.Data.Settings;

public interface IReadOnlyConfiguration
{
    /// <summary>
    /// Null with IsAuthenticationEnabled true means local username/password; auth reset sets it to
    /// null.
    /// </summary>
    string? AuthenticationProvider { get; }
    string? AutomaticAccessADGroup { get; }
    bool AutomaticallyProvisionAuthenticatedUsers { get; }
    string? BackupLocation { get; }
    uint BackupsToKeep { get; }
    /// <summary>
    /// A time of day in UTC, held as a TimeSpan offset from midnight.
    /// </summary>
    TimeSpan BackupUtcTimeOfDay { get; }
    bool CheckForPackageUpdates { get; }
    bool CheckForUpdates { get; }
    bool IgnoreLegacyEventSchemaCompatibility { get; }
    /// <summary>
    /// A threshold in milliseconds, held as uint.
    /// </summary>
    uint DataAgeWarningThresholdMilliseconds { get; }
    string? EntraIdAuthority { get; }
    string? EntraIdClientCertificateSubject { get; }
    string? EntraIdClientCertificateThumbprint { get; }
    string? EntraIdClientId { get; }
    /// <summary>
    /// Encrypted value, not plain text; the OpenID Connect client secret is held the same way.
    /// </summary>
    SaltedCiphertext? EntraIdClientKey { get; }
    string? EntraIdCredentialType { get; }
    string? EntraIdManagedIdentityClientId { get; }
    string? EntraIdTenantId { get; }
    string? InstanceTitle { get; }
    bool IsAuthenticationEnabled { get; }
    bool IsErrorTelemetryEnabled { get; }
    bool IsUsageTelemetryEnabled { get; }
    ulong MinimumFreeStorageSpace { get; }
    /// <summary>
    /// Read by password validation through SystemSettings, as in AuthCommand's PasswordValidator.
    /// </summary>
    uint MinimumPasswordLength { get; }
    IEnumerable<string> Names { get; }
    IReadOnlyDictionary<string, object> NewUserPreferences { get; }
    string? NewUserRoleIds { get; }
    string? NewUserShowDashboardIds { get; }
    string? NewUserShowQueryIds { get; }
    string? NewUserShowSignalIds { get; }
    string? NewUserShowViewIds { get; }
    string? OpenIdConnectAuthority { get; }
    string? OpenIdConnectClientId { get; }
    SaltedCiphertext? OpenIdConnectClientSecret { get; }
    string? OpenIdConnectEndSessionRedirectUri { get; }
    string? OpenIdConnectMetadataAddress { get; }
    string? OpenIdConnectScopes { get; }
    string? PasswordRequiredCharacterClasses { get; }
    ulong RawEventMaximumContentLength { get; }
    ulong RawPayloadMaximumContentLength { get; }
    bool RequireApiKeyForWritingEvents { get; }
    bool ScimEnabled { get; }
    ulong SearchDurationSeconds { get; }
    bool SecretKeyIsBackedUp { get; }
    string ServiceNameExpression { get; }
    /// <summary>
    /// Settable, unlike almost every other member here; the overrides dictionary below is settable
    /// too.
    /// </summary>
    string? SystemNotificationAppInstanceId { get; set; }
    IReadOnlyDictionary<string, string> SystemNotificationAppSettingOverrides { get; set; }
    uint TargetReplicaCount { get; }
    string? TelemetryId { get; }
    string? TelemetryReplyEmail { get; }
    string? UsageTelemetryId { get; }
    string? UsageTelemetrySalt { get; }
    bool UseGravatar { get; }
    string? ThemeStyles { get; }
}
