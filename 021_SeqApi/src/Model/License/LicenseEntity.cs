/*
 * Describes a license as an Entity: its text, its validity, single-user and warning flags, a
 * status description, renewal and refresh flags, a subscription id and a clustering flag.
 */
namespace Seq.Api.Model.License {
    public class LicenseEntity : Entity {
        public string LicenseText { get; set; }

        public bool IsValid { get; set; }

        public bool IsSingleUser { get; set; }

        public string StatusDescription { get; set; }

        public bool IsWarning { get; set; }

        public bool CanRenewOnlineNow { get; set; }

        /// <summary>
        /// The user count and the storage limit are nullable and stay null until assigned.
        /// </summary>
        public int? LicensedUsers { get; set; }

        public string SubscriptionId { get; set; }

        public bool AutomaticallyRefresh { get; set; }

        public int? StorageLimitGigabytes { get; set; }

        public bool Clustered { get; set; }
    }
}
