/*
 * Describes a role with a title, a description and a permission set created empty that drops
 * duplicates.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Security {
    public class RoleEntity : Entity {
        public string Title { get; set; }

        public string Description { get; set; }

        public HashSet<Permission> Permissions { get; set; } = new HashSet<Permission>();
    }
}
