/*
 * Holds server settings in a single Items dictionary keyed by property name, and only that
 * dictionary is serialized. Each typed property passes its own name to Get or Set through
 * CallerMemberName. A missing key yields the property's default, so a new Configuration with empty
 * Items reports every default. Names lists the setting names by reflection, and they match the
 * keys Set writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Seq.Server.Data.Documents.Settings
{
    /// <summary>
    /// Marker attribute with no data, placed on a subset of the settings below.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class PublicSettingAttribute : Attribute
    {
        
    }

    public class Configuration : Document, IReadOnlyConfiguration
    {
        /// <summary>
        /// Fixed document key under which the current configuration is stored and loaded by the
        /// migrations.
        /// </summary>
        public const string CurrentConfigurationId = "configuration-current";
        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024, i.e. 10 MiB.
        /// </summary>
        const long DefaultRawPayloadMaximumContentLength = 10485760;
        /// <summary>
        /// 256 × 1024 = 262144 bytes (256 KiB).
        /// </summary>
        const long DefaultRawEventMaximumContentLength = 256*1024;
        /// <summary>
        /// 128 × 1024 × 1024 = 134217728 bytes (128 MiB).
        /// </summary>
        const long DefaultMinimumFreeStorageSpace = 128*1024*1024;
        const int DefaultBackupsToKeep = 7;
        const int DefaultMinimumPasswordLength = 8;

        static readonly TimeSpan DefaultBackupTime = TimeSpan.FromHours(3);

        public Configuration()
        {
            // Keys compare case-insensitively, so "InstanceTitle" and "instancetitle" address the
            // same setting.
            Items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, object> Items { get; set; }

        [IgnoreDataMember]
        public IEnumerable<string> Names
        {
            get
            {
                // Takes public properties declared on Configuration itself, so inherited Document
                // properties are excluded, then removes Items and Names. What remains are exactly
                // the names the settings use as keys.
                return typeof(Configuration).GetProperties()
                    .Where(pi => pi.DeclaringType == typeof(Configuration))
                    .Select(pi => pi.Name)
                    .Except(new[] { nameof(Items), nameof(Names) });
            }
        }

        /// <summary>
        /// Each setting is marked IgnoreDataMember, so its value is persisted only through Items
        /// and not as a separate member.
        /// </summary>
        [IgnoreDataMember, PublicSetting]
        public bool IsActiveDirectoryAuthentication
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public bool AutomaticallyGrantUserAccessToADAccounts
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string AutomaticAccessADGroup
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember, PublicSetting]
        public bool IsAuthenticationEnabled
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public bool RequireApiKeyForWritingEvents
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember, PublicSetting]
        public bool CheckForUpdates
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public bool CheckForPackageUpdates
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public long RawPayloadMaximumContentLength
        {
            // The default applies only when the key is absent; a stored 0 is returned as 0.
            get { return Get(defval: DefaultRawPayloadMaximumContentLength); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public long RawEventMaximumContentLength
        {
            get { return Get(defval: DefaultRawEventMaximumContentLength); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public long MinimumFreeStorageSpace
        {
            get { return Get(defval: DefaultMinimumFreeStorageSpace); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string ThemeStyles
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string AzureADTenantId
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string AzureADClientId
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string AzureADClientKey
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public bool LazilyFlushEventWrites
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string BackupLocation
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public TimeSpan BackupUtcTimeOfDay
        {
            get { return Get(defval: DefaultBackupTime); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public int BackupsToKeep
        {
            get { return Get(defval: DefaultBackupsToKeep); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public bool MasterKeyIsBackedUp
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string NewUserShowSignalIds
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember, PublicSetting]
        public string InstanceTitle
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public int MinimumPasswordLength
        {
            get { return Get(defval: DefaultMinimumPasswordLength); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string PasswordRequiredCharacterClasses
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string TelemetryId
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        [IgnoreDataMember]
        public string TelemetryReplyEmail
        {
            get { return Get<string>(); }
            set { Set(value); }
        }

        /// <summary>
        /// Looks up the caller's property name. If the key is absent, it returns defval. For
        /// TimeSpan, it parses the stored string, e.g. "03:00:00" becomes 3 hours. Otherwise it
        /// converts with Convert.ChangeType, e.g. a stored Int64 7 becomes int 7 for BackupsToKeep.
        /// A null stored for a value type makes ChangeType throw InvalidCastException; for a string
        /// it returns null.
        /// </summary>
        T Get<T>([CallerMemberName] string name = null, T defval = default(T))
        {
            object value;
            if (!Items.TryGetValue(name, out value))
                return defval;

            if (typeof(T) == typeof(TimeSpan))
                return (T)(object)TimeSpan.Parse((string)value);

            return (T)Convert.ChangeType(value, typeof(T));
        }

        void Set<T>(T value, [CallerMemberName] string name = null)
        {
            // name is null only if a caller passes null explicitly, because CallerMemberName fills
            // it otherwise.
            if (name == null) throw new ArgumentNullException(nameof(name));

            if (typeof(T) == typeof(TimeSpan))
            {
                // TimeSpans are stored as "hh:mm:ss" strings so Get can parse them, e.g. 3 hours
                // becomes "03:00:00". The hh part is the hours component only, so 1 day 2 hours is
                // stored as "02:00:00".
                Items[name] = ((TimeSpan)(object) value).ToString("hh\\:mm\\:ss");
            }
            else
            {
                Items[name] = value;
            }
        }
    }
}
