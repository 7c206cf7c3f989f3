/*
 * Stores a Project Owner role with Ingest, Read, Write and Project. It adds Project and System to
 * API keys holding Setup and to the built-in Administrator role.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Security.Migrations;

[Migration(850, "Add Project Owner role")]
class AddProjectPermission : IMigration
{
    public void Apply(DocumentSession session)
    {
        // No description is set here; migration 853 later writes this role's description.
        var projectOwner = new Role("Project Owner")
        {
            Id = Role.BuiltIn.ProjectOwnerRoleId,
            Permissions = { Permission.Ingest, Permission.Read, Permission.Write, Permission.Project }
        };
        session.Store(projectOwner);

        // Setup keys get Project and System before Setup is removed by the later step 851.
        foreach (var apiKey in session.LoadAll<Data.Inputs.ApiKey>().Where(kvp => kvp.AssignedPermissions.Contains(Permission.Setup)))
        {
            apiKey.AssignedPermissions.Add(Permission.Project);
            apiKey.AssignedPermissions.Add(Permission.System);
            session.Store(apiKey);
        }

        // Administrator was given Setup by migration 8, so it gains Project and System just as the
        // Setup keys above do.
        var administrator = session.Load<Role>(Role.BuiltIn.AdministratorRoleId);
        administrator.Permissions.Add(Permission.Project);
        administrator.Permissions.Add(Permission.System);
        session.Store(administrator);
    }
}
