using Newtonsoft.Json;
using Seq.Data.Shared;
using Seq.Features;
using Seq.Features.Users;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Seq.Data.Settings
{
    /// <summary>
    /// Persists configured application settings.
    /// </summary>
    public class Configuration : Document, IReadOnlyConfiguration
    {
        /// <summary>
        /// Identifier of the single stored configuration document; both migrations load it by this
        /// ID.
        /// </summary>
        public const string CurrentConfigurationId = "configuration-current";
        /// <summary>
        /// 10 MiB: 1024 * 1024 * 10 = 10,485,760 bytes. The ul suffix keeps the arithmetic in
        /// ulong.
        /// </summary>
        public const ulong DefaultRawPayloadMaximumContentLength = 1024ul * 1024 * 10;
        /// <summary>
        /// 256 KiB: 1024 * 256 = 262,144 bytes.
        /// </summary>
        private const ulong DefaultRawEventMaximumContentLength = 1024ul * 256;
        /// <summary>
        /// 4 GiB: 1024^3 * 4 = 4,294,967,296 bytes. This overflows int, which is why the first
        /// operand is ulong.
        /// </summary>
        private const ulong DefaultMinimumFreeStorageSpace = 1024ul * 1024 * 1024 * 4;
        /// <summary>
        /// One day: 60 * 60 * 24 = 86,400 seconds.
        /// </summary>
        private const ulong DefaultSearchDurationSeconds = 60 * 60 * 24;
        /// <summary>
        /// One minute: 1000 * 60 = 60,000 milliseconds.
        /// </summary>
        private const uint DefaultDataAgeWarningThresholdMilliseconds = 1000U * 60;
        private const uint DefaultTargetReplicaCount = 1;
        /// <summary>
        /// 03:00. Set stores it as the string "03:00:00" once it is written.
        /// </summary>
        private static readonly TimeSpan DefaultBackupTime = TimeSpan.FromHours(3);
        private const uint DefaultBackupsToKeep = 7;
        private const uint DefaultMinimumPasswordLength = 8;

        /// <summary>
        /// Settings names defined in <see cref="Configuration"/>.
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<string> Names
        {
            get
            {
                // These two properties are the document's own plumbing rather than settings, so
                // they are excluded from the name list.
                var order = new[] { "Items", "Names" };
                // Only public instance properties declared directly on Configuration count.
                // Properties inherited from Document, such as Id, are left out.
                return typeof(Configuration).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(pi => pi.DeclaringType == typeof(Configuration)).Select(pi => pi.Name).Except(order);
            }
        }
        
        /// <summary>
        /// Set of configured authentication provider.
        /// </summary>
        public static readonly IReadOnlySet<string> AuthenticationProviderSettingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            nameof(AuthenticationProvider),
            nameof(EntraIdAuthority),
            nameof(EntraIdTenantId),
            nameof(EntraIdClientId),
            nameof(EntraIdClientKey),
            nameof(EntraIdCredentialType),
            nameof(EntraIdManagedIdentityClientId),
            nameof(EntraIdClientCertificateThumbprint),
            nameof(EntraIdClientCertificateSubject),
            nameof(OpenIdConnectAuthority),
            nameof(OpenIdConnectClientId),
            nameof(OpenIdConnectClientSecret),
            nameof(OpenIdConnectScopes),
            nameof(OpenIdConnectEndSessionRedirectUri),
            nameof(OpenIdConnectMetadataAddress),
        };

        /// <summary>
        /// Set of settings that generate an unique server identity.
        /// </summary>
        public static readonly IReadOnlySet<string> AuthenticationIdentitySettingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            nameof(AuthenticationProvider),
            nameof(EntraIdAuthority),
            nameof(EntraIdTenantId),
            nameof(OpenIdConnectAuthority),
            nameof(OpenIdConnectClientId),
            nameof(OpenIdConnectMetadataAddress),
        };

        /// <summary>
        /// Settings that can make a currently valid server license invalid.
        /// </summary>
        public static readonly IReadOnlySet<string> LicenseStatusSettingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            nameof(IsAuthenticationEnabled),
            nameof(ScimEnabled),
        };

        /// <summary>
        /// Setting names are compared case-insensitively, so "usegravatar" and "UseGravatar" refer
        /// to the same entry.
        /// </summary>
        public Dictionary<string, object> Items { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The name of the method implementing authentication; see <see cref="AuthenticationProviderSettingNames"/> for the set of configured provider names.
        /// </summary>
        [IgnoreDataMember]
        public string? AuthenticationProvider { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// Automatically provision authenticated users that are not found in the local user database.
        /// </summary>
        [IgnoreDataMember]
        public bool AutomaticallyProvisionAuthenticatedUsers { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// The name of the Azure AD group that allows automatic access to Seq, if using
        /// the Azure Active Directory authentication provider.
        /// </summary>
        [IgnoreDataMember]
        public string? AutomaticAccessADGroup { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// Whether authentication and application-level authorization should be enabled.
        /// </summary>
        [IgnoreDataMember]
        public bool IsAuthenticationEnabled { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// When authentication is not enabled, API keys are not required to write events.
        /// This setting overrides that behavior, requiring posting clients to authenticate. This
        /// is discouraged except when Seq is publicly readable - if API keys are not configured on
        /// ingesting clients then the Seq UI will be the only place they can be used to write arbitrary events (e.g.
        /// for testing/diagnostics), whereas if they are required, data can only be written if explicitly configured
        /// on both ends.
        ///
        /// In either case, event-writing API keys should use the minimum possible permissions, and an appropriate
        /// event type filter.
        /// </summary>
        [IgnoreDataMember] public bool RequireApiKeyForWritingEvents { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// Whether SCIM is enabled for the entire server.
        /// </summary>
        [IgnoreDataMember] public bool ScimEnabled { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// Whether to check for application updates
        /// </summary>
        [IgnoreDataMember]
        public bool CheckForUpdates { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// Whether to check the Seq nuget feed for available app and extension package updates.
        /// </summary>
        [IgnoreDataMember]
        public bool CheckForPackageUpdates { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// A missing entry yields the default; an entry that is present, even zero, is returned as
        /// stored.
        /// </summary>
        [IgnoreDataMember]
        public ulong RawPayloadMaximumContentLength { get { return Get<ulong>(defaultValue: DefaultRawPayloadMaximumContentLength); } set { Set(value); } }
        
        [IgnoreDataMember]
        public ulong RawEventMaximumContentLength { get { return Get<ulong>(defaultValue: DefaultRawEventMaximumContentLength); } set { Set(value); } }

        [IgnoreDataMember]
        public ulong MinimumFreeStorageSpace { get { return Get<ulong>(defaultValue: DefaultMinimumFreeStorageSpace); } set { Set(value); } }

        [IgnoreDataMember]
        public ulong SearchDurationSeconds { get { return Get<ulong>(defaultValue: DefaultSearchDurationSeconds); } set { Set(value); } }

        [IgnoreDataMember]
        public string? ThemeStyles { get { return Get<string>(); } set { Set(value); } }
        
        [IgnoreDataMember]
        public bool UseGravatar { get { return Get<bool>(); } set { Set(value); } }

        [IgnoreDataMember]
        public uint DataAgeWarningThresholdMilliseconds { get { return Get<uint>(defaultValue: DefaultDataAgeWarningThresholdMilliseconds); } set { Set(value); } }

        [IgnoreDataMember]
        public uint TargetReplicaCount { get { return Get<uint>(defaultValue: DefaultTargetReplicaCount); } set { Set(value); } }

        /// <summary>
        /// The cloud instance of Azure Active Directory being used e.g.
        /// "login.windows.net" (default), "login.microsoftonline.com",
        /// "login.partner.microsoftonline.cn", "login.microsoftonline.de"
        /// or "login.microsoftonline.us"
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdAuthority { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The ID of the Entra tenant users should be authenticated with, if using the
        /// Azure Active Directory authentication provider.
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdTenantId { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The application ID used to authenticate users, if using the
        /// Azure Active Directory authentication provider.
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdClientId { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The shared secret used to access Entra on behalf of the application should
        /// be for using the Azure Active Directory authentication provider.
        /// </summary>
        [IgnoreDataMember]
        public SaltedCiphertext? EntraIdClientKey { get { return Get<SaltedCiphertext>(); } set { Set(value); } }

        /// <summary>
        /// The Entra credential type to use (e.g. "ClientSecret" (recommended), "ClientKey", "ClientAssertion", "ManagedIdentity", "SignedAssertionFromManagedIdentity", "ClientCertificate")
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdCredentialType { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The client ID of the specific managed identity to assume, if using
        /// Entra credential type "ManagedIdentity" and the managed identity is user-managed.
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdManagedIdentityClientId { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The hexadecimal SHA1 computed over the client certificate to use, if using
        /// Entra credential type "ClientCertificate" and the certificate app is using the
        /// certificate store.
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdClientCertificateThumbprint { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The x509 subject of the client certificate to use, if using Entra credential
        /// type "ClientCertificate" and the certificate app is using the certificate store.
        /// </summary>
        [IgnoreDataMember]
        public string? EntraIdClientCertificateSubject { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The path on the server to save backups to.
        /// </summary>
        [IgnoreDataMember]
        public string? BackupLocation { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The time of day to run backups.
        /// </summary>
        [IgnoreDataMember]
        public TimeSpan BackupUtcTimeOfDay 
        { 
            // A stored value must be a string in a TimeSpan.Parse-compatible form, because Get
            // casts it to string before parsing.
            get { return Get<TimeSpan>(defaultValue: DefaultBackupTime); } 
            set { Set(value); }
        }

        /// <summary>
        /// The number of previous backups to retain.
        /// </summary>
        [IgnoreDataMember]
        public uint BackupsToKeep { get { return Get<uint>(defaultValue: DefaultBackupsToKeep); } set { Set(value); } }

        /// <summary>
        /// Whether the backup location contains a copy of the secret key.
        /// </summary>
        [IgnoreDataMember]
        public bool SecretKeyIsBackedUp { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// The IDs of the roles automatically given to new users.
        /// </summary>
        [IgnoreDataMember]
        public string? NewUserRoleIds { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The signal ids to be automatically 'shown' to new users.
        /// </summary>
        [IgnoreDataMember]
        public string? NewUserShowSignalIds { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The query ids to be automatically 'shown' to new users.
        /// </summary>
        [IgnoreDataMember]
        public string? NewUserShowQueryIds { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The dashboard ids to be automatically 'shown' to new users.
        /// </summary>
        [IgnoreDataMember]
        public string? NewUserShowDashboardIds { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The view ids to be automatically 'shown' to new users.
        /// </summary>
        [IgnoreDataMember]
        public string? NewUserShowViewIds { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The properties to be automatically added to the user's preferences.
        /// </summary>
        [IgnoreDataMember]
        public IReadOnlyDictionary<string, object>? NewUserPreferences { get { return Get<Dictionary<string, object>>(); } set { Set(value is null ? null : new Dictionary<string, object>(value)); } }

        /// <summary>
        /// Instance title to be shown in the top right corner of Seq.
        /// </summary>
        [IgnoreDataMember]
        public string? InstanceTitle { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The minimum number of characters required when changing a password.
        /// </summary>
        [IgnoreDataMember]
        public uint MinimumPasswordLength { get { return Get<uint>(defaultValue: DefaultMinimumPasswordLength); } set { Set(value); } }

        /// <summary>
        /// The character classes required when changing a password, as a comma-separated set of
        /// "letters", "digits", and "symbols" strings.
        /// </summary>
        [IgnoreDataMember]
        public string? PasswordRequiredCharacterClasses { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// An identifier for the running Seq instance, used in <see cref="TelemetryDiagnosticError"/> and
        /// <see cref="TelemetryUsageMetric"/> events.
        /// </summary>
        [IgnoreDataMember]
        public string? TelemetryId { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// Whether to send error information to the Seq dev team.
        /// </summary>
        [IgnoreDataMember]
        public bool IsErrorTelemetryEnabled { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// Whether to send usage metrics to the Seq dev team.
        /// </summary>
        [IgnoreDataMember]
        public bool IsUsageTelemetryEnabled { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// An identifier known only to the Seq instance and the Seq dev team, used in <see cref="TelemetryDiagnosticError"/>
        /// and <see cref="TelemetryUsageMetric"/> events.
        /// </summary>
        [IgnoreDataMember]
        public string? UsageTelemetryId { get { return Get<string>(); } set { Set(value); } }
        
        /// <summary>
        /// A salt value known only to the Seq instance, used to improve <see cref="UsageTelemetryId"/> anonymizing.
        /// </summary>
        [IgnoreDataMember]
        public string? UsageTelemetrySalt { get { return Get<string>(); } set { Set(value); } }
        
        /// <summary>
        /// An optional email address Seq developers can use to contact the Seq instance.
        /// </summary>
        [IgnoreDataMember]
        public string? TelemetryReplyEmail { get { return Get<string>(); } set { Set(value); } }

        /// OpenID Connect configuration

        [IgnoreDataMember]
        public string? OpenIdConnectAuthority { get { return Get<string>(); } set { Set(value); } }

        [IgnoreDataMember]
        public string? OpenIdConnectClientId { get { return Get<string>(); } set { Set(value); } }

        [IgnoreDataMember]
        public SaltedCiphertext? OpenIdConnectClientSecret { get { return Get<SaltedCiphertext>(); } set { Set(value); } }

        [IgnoreDataMember]
        public string? OpenIdConnectScopes { get { return Get<string>(); } set { Set(value); } }
        
        [IgnoreDataMember]
        public string? OpenIdConnectEndSessionRedirectUri { get { return Get<string>(); } set { Set(value); } }
        
        [IgnoreDataMember]
        public string? OpenIdConnectMetadataAddress { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// Used internally by the m=t writing fix; an ISO 8601 date/time indicating when the fix was last
        /// applied.
        /// </summary>
        [IgnoreDataMember]
        public string? MEqMTWriteFixAppliedAt { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// False (default) to allow events written before 2026-02-03 to pass all filters. Event querying
        /// in Seq 2026.2 assumes timestamps are stored in UTC, but that wasn't true of events written
        /// prior to Seq 2025.4, and that defect wasn't fixed until Seq 2026.1. When this setting is `true`
        /// Seq filters will not allow pre-2026.1 events to be matched.
        /// </summary>
        [IgnoreDataMember]
        public bool IgnoreLegacyEventSchemaCompatibility
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        /// <summary>
        /// Without a stored entry this returns null despite the non-nullable type, because the
        /// null-forgiving operator only silences the warning.
        /// </summary>
        [IgnoreDataMember]
        public string ServiceNameExpression
        {
            get { return Get<string>()!; }
            set { Set(value); }
        }

        /// <summary>
        /// The application instance ID used to deliver system notifications.
        /// </summary>
        [IgnoreDataMember]
        public string? SystemNotificationAppInstanceId { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// Configuration overrides applied only when delivering system notifications.
        /// </summary>
        [IgnoreDataMember]
        public IReadOnlyDictionary<string, string>? SystemNotificationAppSettingOverrides
        {
            // A JSON object loaded from storage arrives as a JObject and is converted back into a
            // dictionary by Get.
            get { return Get<Dictionary<string, string>>(); }
            // The setter copies the dictionary so that later changes to the caller's instance do
            // not reach the stored settings.
            set { Set(value is null ? null : new Dictionary<string, string>(value)); }
        }

        /// <summary>
        /// The setting name defaults to the calling property's name through CallerMemberName, so
        /// each accessor reads the Items entry of the same name.
        /// </summary>
        public T? Get<T>([CallerMemberName] string? name = null, T? defaultValue = default)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            // An absent key returns defaultValue. A key that is present with a null value
            // continues on to the conversions below.
            if (!Items.TryGetValue(name, out var valueObj)) return defaultValue;

            // Newtonsoft will load these setting as formatted strings, so we need to parse them after retrieval
            if (typeof(T) == typeof(TimeSpan))
            {
                // TimeSpan is checked before any other conversion, because its stored form is
                // always a string written by Set.
                return (T)(object)TimeSpan.Parse((string)valueObj, CultureInfo.InvariantCulture);
            }

            // Nested objects deserialized by Newtonsoft remain JObject and are turned into T here.
            if (valueObj is Newtonsoft.Json.Linq.JObject jo)
                return jo.ToObject<T>();
            
            // For Nullable<X>, a stored plain X (for example a long read from JSON) is converted
            // to X and then wrapped in the nullable.
            if (typeof(T).IsConstructedGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                if (valueObj == null)
                    return default;
                
                if (!valueObj.GetType().IsConstructedGenericType || valueObj.GetType().GetGenericTypeDefinition() != typeof(Nullable<>))
                {
                    // Invariant culture keeps parsing independent of the server's locale, for
                    // example "1.5" versus "1,5".
                    valueObj = Convert.ChangeType(valueObj, typeof(T).GetGenericArguments()[0], CultureInfo.InvariantCulture);
                    return (T?)Activator.CreateInstance(typeof(T), valueObj);
                }
            }
            
            // This handles numeric widening, such as a long loaded from JSON converted to uint. It
            // throws OverflowException when the value is out of range, for example a negative
            // value converted to uint.
            return (T)Convert.ChangeType(valueObj, typeof(T), CultureInfo.InvariantCulture);
        }

        private void Set<T>(T value, [CallerMemberName]string? name = null)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // TimeSpan serialization differs between Newtonsoft and MessagePack, so we need to save as a string
            if (typeof(T) == typeof(TimeSpan))
            {
                // The "hh" format carries only the hours component of the time of day. A span of a
                // day or more loses its days component when stored.
                Items[name] = ((TimeSpan)(object)value!).ToString(@"hh\:mm\:ss");
            }
            else
            {
                // Null values are stored as entries rather than removed, so Get returns null
                // instead of the default for them.
                Items[name] = value!;
            }
        }

        /// <summary>
        /// Splits a comma-separated setting into trimmed tokens. Null or "" yields an empty list,
        /// and "a, ,b" yields ["a", "", "b"], because trimming happens after empty entries are
        /// removed.
        /// </summary>
        public static List<string> ToTokenList(string? settingValue)
            => (settingValue ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim()).ToList();
    }

    /// <summary>
    /// The settings in a server configuration override, with conversions and validations applied.
    /// </summary>
    internal sealed class SettingOverrides
    {
        private static readonly Newtonsoft.Json.Serialization.CamelCaseNamingStrategy CamelCase = new();

        /// <summary>
        /// Override names are the camel-cased property names, for example IsAuthenticationEnabled
        /// becomes isAuthenticationEnabled. Only settings that have both a getter and a setter can
        /// be overridden.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.PropertyInfo> SettingsByOverrideName = new Configuration()
            .Names.Select(name => typeof(Configuration).GetProperty(name)!)
            .Where(setting => setting is { CanRead: true, CanWrite: true })
            .ToDictionary(setting => CamelCase.GetPropertyName(setting.Name, false), StringComparer.Ordinal);

        /// <summary>
        /// Keyed by the PascalCase setting name with ordinal comparison. Values are already in the
        /// shape they take in Configuration.Items.
        /// </summary>
        private readonly Dictionary<string, object> _items;

        private SettingOverrides(Dictionary<string, object> items)
        {
            _items = items;
        }

        public IReadOnlyCollection<string> Names => _items.Keys;

        public static IReadOnlyCollection<string> OverrideNames => SettingsByOverrideName.Keys;

        public bool Contains(string settingName)
        {
            if (settingName == null) throw new ArgumentNullException(nameof(settingName));
            // The lookup is ordinal, so callers must pass the exact property name rather than the
            // camel-cased override name.
            return _items.ContainsKey(settingName);
        }

        public static SettingOverrides Read(IReadOnlyDictionary<string, object> overrides, Seq.Features.Encryption.IPortableEncryption encryption)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            if (encryption == null) throw new ArgumentNullException(nameof(encryption));

            // Secret-typed values are encrypted here, so plaintext never enters _items.
            return new SettingOverrides(ConvertAll(overrides, encryption.Encrypt));
        }

        /// <summary>
        /// Validates a server configuration override without encrypting any values.
        /// </summary>
        public static void Validate(IReadOnlyDictionary<string, object> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            // A dummy ciphertext stands in for encryption so that validation needs no key. Only
            // the conversion and rule checks run, and any failure throws.
            ConvertAll(overrides, _ => new SaltedCiphertext());
        }

        public static void ValidateOverrideName(string overrideName)
        {
            GetSetting(overrideName);
        }

        public Configuration Apply(Configuration stored)
        {
            if (stored == null) throw new ArgumentNullException(nameof(stored));

            // The result is built on a copy of the stored items, so the stored document itself is
            // never modified. Overridden entries replace the stored ones.
            var result = new Configuration { Id = stored.Id, Items = new Dictionary<string, object>(stored.Items, StringComparer.OrdinalIgnoreCase) };

            foreach (var (name, value) in _items)
                result.Items[name] = value;

            return result;
        }

        public Configuration ToStorable(Configuration updated, Configuration stored)
        {
            if (updated == null) throw new ArgumentNullException(nameof(updated));
            if (stored == null) throw new ArgumentNullException(nameof(stored));

            foreach (var (name, value) in _items)
            {
                // Every overridden setting must come back unchanged; a missing or different value
                // is rejected. Secret values compare by SaltedCiphertext equality, which only
                // holds if the update carries the same object applied earlier.
                if (!updated.Items.TryGetValue(name, out var submittedValue) || !Equals(submittedValue, value))
                    throw new InvalidOperationException($"The `{name}` setting is overridden in the server configuration, and is read-only.");
            }

            // The result starts from an empty dictionary, so settings that were removed from the
            // update stay removed.
            var result = new Configuration { Id = stored.Id, Items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) };

            foreach (var (name, value) in updated.Items)
            {
                if (!_items.ContainsKey(name))
                    result.Items[name] = value;
            }

            // Overridden settings keep their previously stored value, or stay absent, so override
            // values are never persisted.
            foreach (var name in _items.Keys)
            {
                if (stored.Items.TryGetValue(name, out var storedValue))
                    result.Items[name] = storedValue;
            }

            return result;
        }

        private static Dictionary<string, object> ConvertAll(IReadOnlyDictionary<string, object> overrides, Func<string, SaltedCiphertext> encrypt)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);

            foreach (var (overrideName, overrideValue) in overrides)
            {
                var setting = GetSetting(overrideName);

                var value = ConvertValue(setting, overrideValue, encrypt);

                // Round-trip through `Configuration` rather than constructing the stored value shape by hand,
                // so values received as JSON (strings, numbers) take the same conversion paths as those
                // read back from storage.
                var probe = new Configuration();
                // Setting through the property applies the same conversion as a normal write, for
                // example TimeSpan to "hh:mm:ss".
                setting.SetValue(probe, value);
                // Add throws on a duplicate. Two input names differing only in case resolve to
                // different keys, since lookup rejects inexact names first.
                result.Add(setting.Name, probe.Items[setting.Name]);
            }

            return result;
        }

        private static object? ConvertValue(System.Reflection.PropertyInfo setting, object overrideValue, Func<string, SaltedCiphertext> encrypt)
        {
            // An empty or whitespace string for a reference-typed setting is treated as null.
            if (!setting.PropertyType.IsValueType && overrideValue is string empty && string.IsNullOrWhiteSpace(empty))
                overrideValue = null!;

            // Secrets must be supplied as plaintext strings, and null or blank clears them. Any
            // other type is rejected.
            if (setting.PropertyType == typeof(SaltedCiphertext))
            {
                return overrideValue switch
                {
                    null => (SaltedCiphertext?)null,
                    string plaintext => encrypt(plaintext),
                    _ => throw new ArgumentException($"The override for the `{setting.Name}` setting must be a string."),
                };
            }

            var probe = new Configuration { Items = { [setting.Name] = overrideValue! } };

            object? value;
            try
            {
                // Reading through the real getter validates that the raw value converts to the
                // property's type. Reflection wraps conversion failures in
                // TargetInvocationException.
                value = setting.GetValue(probe);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                throw new ArgumentException($"The override for the `{setting.Name}` setting can't be converted to a value of type `{setting.PropertyType.Name}`.", ex.InnerException);
            }

            // Authentication can be forced on but never forced off. False or null is rejected.
            if (setting.Name == nameof(Configuration.IsAuthenticationEnabled) &&
                (value is not bool enabled || !enabled))
                throw new ArgumentException("The `" + setting.Name + "` setting can only be overridden with the value `true`.");

            // A null provider passes this check, because the pattern match requires a string.
            if (setting.Name == nameof(Configuration.AuthenticationProvider) &&
                value is string provider &&
                !AuthenticationProviders.IsSupported(provider))
                throw new ArgumentException($"The override for the `{setting.Name}` setting must be {AuthenticationProviders.Description}.");

            return value;
        }

        private static System.Reflection.PropertyInfo GetSetting(string overrideName)
        {
            if (overrideName == null) throw new ArgumentNullException(nameof(overrideName));

            if (SettingsByOverrideName.TryGetValue(overrideName, out var setting))
                return setting;

            // `SettingsByOverrideName` matches on exact key equality - names are camel-cased, not normalized to lowercase.
            var insensitiveMatch = SettingsByOverrideName.Keys.FirstOrDefault(name => name.Equals(overrideName, StringComparison.OrdinalIgnoreCase));

            if (insensitiveMatch is not null)
                throw new ArgumentException($"The override `{overrideName}` does not correspond to any setting; override names are case-sensitive; the setting is `{insensitiveMatch}`.");

            throw new ArgumentException("The override `" + overrideName + "` does not correspond to any setting.");
        }
    }
}
