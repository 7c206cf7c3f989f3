/*
 * A read-only view of system configuration. It covers authentication providers and their
 * credentials, backups, update checks, password rules, size limits, defaults for new users,
 * telemetry, and theme. ShowCommand receives the current configuration through this interface, so
 * it can describe the setup without being able to change it.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Data.Shared;

namespace Seq.Server.Data.Settings
{
    public interface IReadOnlyConfiguration
    {
        /// <summary>
        /// When authentication is enabled and this is null, local username/password is in use;
        /// AuthCommand's reset sets it to null and ShowCommand reads it that way.
        /// </summary>
        string? AuthenticationProvider { get; }
        string? AutomaticAccessADGroup { get; }
        bool AutomaticallyProvisionAuthenticatedUsers { get; }
        string? AzureADAuthority { get; }
        string? AzureADClientId { get; }
        /// <summary>
        /// Client secrets are held as SaltedCiphertext rather than as plain strings.
        /// </summary>
        SaltedCiphertext? AzureADClientKey { get; }
        string? AzureADTenantId { get; }
        string? BackupLocation { get; }
        int BackupsToKeep { get; }
        /// <summary>
        /// A time of day in UTC, expressed as a TimeSpan.
        /// </summary>
        TimeSpan BackupUtcTimeOfDay { get; }
        bool CheckForPackageUpdates { get; }
        bool CheckForUpdates { get; }
        string? InstanceTitle { get; }
        /// <summary>
        /// When false, ShowCommand reports authentication as off, whatever the provider field
        /// holds.
        /// </summary>
        bool IsAuthenticationEnabled { get; }
        bool SecretKeyIsBackedUp { get; }
        long MinimumFreeStorageSpace { get; }
        int MinimumPasswordLength { get; }
        IEnumerable<string> Names { get; }
        string? NewUserRoleIds { get; }
        string? NewUserShowSignalIds { get; }
        string? NewUserShowQueryIds { get; }
        string? NewUserShowDashboardIds { get; }
        string? OpenIdConnectAuthority { get; }
        string? OpenIdConnectClientId { get; }
        SaltedCiphertext? OpenIdConnectClientSecret { get; }
        string? OpenIdConnectScopes { get; }
        string? OpenIdConnectEndSessionRedirectUri { get; }
        string? PasswordRequiredCharacterClasses { get; }
        long RawEventMaximumContentLength { get; }
        long RawPayloadMaximumContentLength { get; }
        bool RequireApiKeyForWritingEvents { get; }
        string? TelemetryId { get; }
        string? TelemetryReplyEmail { get; }
        bool IsErrorTelemetryEnabled { get; }
        bool IsUsageTelemetryEnabled { get; }
        string? UsageTelemetryId { get; }
        string? UsageTelemetrySalt { get; }
        string? ThemeStyles { get; }
    }
}
