/*
 * Holds the server's settings as one document whose stored state is a single case-insensitive
 * dictionary from name to value. Each typed property reads and writes its own entry, keyed by the
 * property's name. Getters call Get, which falls back to a per-property default when the entry is
 * absent and converts what the deserializer produced (text for time spans, a JSON object for
 * composite values, or a primitive) into the property's type. Setters call Set, which stores time
 * spans as text so they survive the round trip. Names lists the setting properties by reflection,
 * and ToTokenList splits comma-separated setting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using Seq.Api.Model.Settings;
using Seq.Server.Data.Shared;

namespace Seq.Server.Data.Settings
{
    /// <summary>
    /// The typed properties are marked IgnoreDataMember, so when the document is serialized only
    /// Items carries the values; every property is a view over an entry in it.
    /// </summary>
    public class Configuration : Document, IReadOnlyConfiguration
    {
        /// <summary>
        /// Fixed document ID under which the current settings are loaded and stored, as the
        /// telemetry migration does with session.Load.
        /// </summary>
        public const string CurrentConfigurationId = "configuration-current";
        static readonly TimeSpan DefaultBackupTime = TimeSpan.FromHours(3);
        /// <summary>
        /// 10 MiB, that is 10,485,760 bytes.
        /// </summary>
        const long DefaultRawPayloadMaximumContentLength = 10L * 1024 * 1024;
        /// <summary>
        /// 256 KiB, that is 262,144 bytes.
        /// </summary>
        const long DefaultRawEventMaximumContentLength = 256L * 1024;
        /// <summary>
        /// 1 GiB, that is 1,073,741,824 bytes.
        /// </summary>
        const long DefaultMinimumFreeStorageSpace = 1L * 1024 * 1024 * 1024;
        const int DefaultBackupsToKeep = 7;
        const int DefaultMinimumPasswordLength = 8;
        
        public Configuration()
        {
            // Keys compare ordinally ignoring case, so an entry stored as "backupstokeep" is still
            // found by BackupsToKeep. A dictionary assigned later through the setter uses whatever
            // comparer it was built with.
            Items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, object> Items { get; set; }

        /// <summary>
        /// Keeps only public properties declared on Configuration itself, so inherited document
        /// members drop out, then removes Items and Names. That leaves one name per setting
        /// property, and these match the Items keys because Get and Set key entries by the calling
        /// property's name.
        /// </summary>
        [IgnoreDataMember] public IEnumerable<string> Names => typeof(Configuration).GetProperties()
            .Where(pi => pi.DeclaringType == typeof(Configuration))
            .Select(pi => pi.Name)
            .Except(new [] { "Items", "Names" });

        [IgnoreDataMember]
        public string? AuthenticationProvider
        {
            // No name is passed, so CallerMemberName supplies "AuthenticationProvider" as the key;
            // an absent entry yields null here, and false for bool properties that give no
            // default.
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public bool AutomaticallyProvisionAuthenticatedUsers
        {
            get => Get<bool>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public string? AutomaticAccessADGroup
        {
            get => Get<string>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public bool IsAuthenticationEnabled
        {
            get => Get<bool>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public bool RequireApiKeyForWritingEvents
        {
            get => Get<bool>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public bool CheckForUpdates
        {
            get => Get<bool>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public bool CheckForPackageUpdates
        {
            get => Get<bool>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public long RawPayloadMaximumContentLength
        {
            // A missing entry returns the 10 MiB default; a stored value, even 0, takes
            // precedence.
            get => Get(defaultValue: DefaultRawPayloadMaximumContentLength);
            set => Set(value);
        }

        [IgnoreDataMember]
        public long RawEventMaximumContentLength
        {
            get => Get(defaultValue: DefaultRawEventMaximumContentLength);
            set => Set(value);
        }

        [IgnoreDataMember]
        public long MinimumFreeStorageSpace
        {
            get => Get(defaultValue: DefaultMinimumFreeStorageSpace);
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? ThemeStyles
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? AzureADAuthority
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? AzureADTenantId
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? AzureADClientId
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public SaltedCiphertext? AzureADClientKey
        {
            get => Get<SaltedCiphertext?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? BackupLocation
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public TimeSpan BackupUtcTimeOfDay
        {
            // A missing entry gives 03:00:00; a stored "02:30:00" is parsed back into 2 hours 30
            // minutes.
            get => Get(defaultValue: DefaultBackupTime);
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public int BackupsToKeep
        {
            get => Get(defaultValue: DefaultBackupsToKeep);
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public bool SecretKeyIsBackedUp
        {
            get => Get<bool>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public string? NewUserRoleIds
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? NewUserShowSignalIds
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? NewUserShowQueryIds
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? NewUserShowDashboardIds
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? InstanceTitle
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public int MinimumPasswordLength
        {
            get => Get(defaultValue: DefaultMinimumPasswordLength);
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? PasswordRequiredCharacterClasses
        {
            get => Get<string?>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public string? TelemetryId
        {
            get => Get<string?>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public bool IsErrorTelemetryEnabled
        {
            get => Get<bool>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public bool IsUsageTelemetryEnabled
        {
            get => Get<bool>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? UsageTelemetryId
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? UsageTelemetrySalt
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? TelemetryReplyEmail
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? OpenIdConnectAuthority
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? OpenIdConnectClientId
        {
            get => Get<string?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public SaltedCiphertext? OpenIdConnectClientSecret
        {
            get => Get<SaltedCiphertext?>();
            set => Set(value);
        }

        [IgnoreDataMember]
        public string? OpenIdConnectScopes
        {
            get => Get<string?>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public string? OpenIdConnectEndSessionRedirectUri
        {
            get => Get<string?>();
            set => Set(value);
        }
        
        [IgnoreDataMember]
        public string? MEqMTWriteFixAppliedAt
        {
            get => Get<string?>();
            set => Set(value);
        }
        
        public T? Get<T>([CallerMemberName] string? name = null, T? defaultValue = default)
        {
            // An absent key returns defaultValue unchanged, which is default(T) for properties
            // that pass none.
            if (!Items.TryGetValue(name!, out var v))
                return defaultValue;

            // Set stores time spans as "hh:mm:ss" text, so the entry is cast to string and parsed
            // with the invariant culture.
            if (typeof(T) == typeof(TimeSpan))
                return (T?)(object) TimeSpan.Parse((string) v, System.Globalization.CultureInfo.InvariantCulture);

            // Composite values such as the salted ciphertexts come back from JSON as JObject and
            // are rebuilt into T with Json.NET.
            if (v is JObject jo)
                return jo.ToObject<T?>()!;

            // Remaining primitives are converted to T, e.g. a number deserialized as long 7
            // becomes int 7 for BackupsToKeep; the invariant culture keeps numeric text parsing
            // independent of the server locale.
            return (T?) Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        void Set<T>(T value, [CallerMemberName] string? name = null)
        {
            // CallerMemberName fills name when a property setter calls Set, so null arrives only
            // if a caller passes it explicitly.
            if (name == null) throw new ArgumentNullException(nameof(name));

            if (typeof(T) == typeof(TimeSpan))
                Items[name] = ((TimeSpan) (object) value!).ToString("hh\\:mm\\:ss");
            else
                Items[name] = value!;
        }
        
        /// <summary>
        /// Splits a comma-separated setting value, such as the new-user role or dashboard ID lists,
        /// into trimmed tokens.
        /// </summary>
        public static List<string> ToTokenList(string? settingValue)
        {
            // Null becomes an empty list, and "a, b,,c" gives a, b and c. Empty entries are
            // removed before trimming, so a blank token such as the middle one in "a, ,b" comes
            // back as an empty string.
            return (settingValue ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .ToList();
        }
    }
}
