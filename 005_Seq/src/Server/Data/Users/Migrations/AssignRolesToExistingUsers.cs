/*
 * Gives every user document a single role in RoleIds, chosen from the legacy IsAdministrator flag.
 * The work is done on raw JSON, and the result is imported under the same id.
 */
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Serialization;

namespace Seq.Server.Data.Users.Migrations;

[Migration(9, "Assign roles to existing users")]
class AssignRolesToExistingUsers : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (id, user) in session.Enumerate<JObject>(DraritroDocument.GetIdPrefix<User>()))
        {
            // Only a JSON boolean true counts; a missing, null or string flag gives the user role.
            var isAdministrator = user.TryGetValue("IsAdministrator", out var value) &&
                                  value is JValue { Value: true };

            var roleId = isAdministrator ? "role-administrator" : "role-user";
            // Any existing RoleIds are replaced.
            user["RoleIds"] = new JArray(new JValue(roleId));

            session.Import(id, DraritroSerializer.UnsafeSerialize(user));
        }
    }
}
