using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Security.Migrations;

[Migration(851, "Remove the obsolete `Setup` permission")]
class RemoveSetupPermission : IMigration
{
    public void Apply(DocumentSession session)
    {
        // A role still holding Setup would make PrincipalPermissions.FromRoles throw, because that
        // class treats Setup as an invalid permission.
        foreach (var role in session.LoadAll<Role>())
        {
            if (role.Permissions.Contains(Permission.Setup))
            {
                role.Permissions.Remove(Permission.Setup);
                session.Store(role);
            }
        }

        // API keys are cleaned the same way, and only a key that actually held Setup is stored
        // again.
        foreach (var apiKey in session.LoadAll<Data.Inputs.ApiKey>())
        {
            if (apiKey.AssignedPermissions.Contains(Permission.Setup))
            {
                apiKey.AssignedPermissions.Remove(Permission.Setup);
                session.Store(apiKey);
            }
        }
    }
}
