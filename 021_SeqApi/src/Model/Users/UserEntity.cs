/*
 * An Entity describing a user account: names and email, password state, deactivation, the external
 * authentication identity, role ids, a view filter and free-form preferences. RoleIds and
 * Preferences start empty on a new instance rather than null.
 */
using System.Collections.Generic;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Users {
    public class UserEntity : Entity {
        public string Username { get; set; }

        public string DisplayName { get; set; }

        public string EmailAddress { get; set; }

        public string NewPassword { get; set; }

        public bool MustChangePassword { get; set; }

        public bool IsDeactivated { get; set; }

        public string AuthenticationProvider { get; set; }

        public string AuthenticationProviderUniqueIdentifier { get; set; }

        public string ScimExternalId { get; set; }

        /// <summary>
        /// A set, so adding the same role id twice keeps one copy.
        /// </summary>
        public HashSet<string> RoleIds { get; set; } = new HashSet<string>();

        public DescriptiveFilterPart ViewFilter { get; set; }

        public Dictionary<string, object> Preferences { get; set; } = new Dictionary<string, object>();

        public string CsrfToken { get; set; }
    }
}
