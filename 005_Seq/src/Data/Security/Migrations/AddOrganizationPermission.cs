/*
 * Stores an "Organization Owner" role holding Ingest, Read, Write, Project and Organization. It
 * grants Organization to the built-in Administrator role and to every API key that already holds
 * System. It rewrites the descriptions of the Administrator, Project Owner, read-only, read/write
 * and User roles, and each loaded document is stored again after it changes.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Security.Migrations;

[Migration(853, "Add the Organization Administrator role")]
class AddOrganizationPermission : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Despite the variable name projectOwner, this is the "Organization Owner" role, stored
        // under the organization administrator ID.
        var projectOwner = new Role("Organization Owner")
        {
            Id = Role.BuiltIn.OrganizationAdministratorRoleId,
            Permissions = { Permission.Ingest, Permission.Read, Permission.Write, Permission.Project, Permission.Organization },
            Description = "All permissions included in the Project Owner role, plus user management."
        };
        session.Store(projectOwner);

        // The built-in roles loaded here were created by migrations 8, 515 and 850, and this step
        // loads them by their fixed IDs.
        var administrator = session.Load<Role>(Role.BuiltIn.AdministratorRoleId);
#pragma warning disable CS0612
        // Role.Permissions starts as a HashSet, so adding Organization when it is already present
        // leaves a single entry.
        administrator.Permissions.Add(Permission.Organization);
#pragma warning restore CS0612
        administrator.Description = "Full access to the Seq instance, including permissions that rely on underlying system access such as plug-in installation and configuration, backup configuration, and diagnostics.";
        session.Store(administrator);

        var projectOwnerRole = session.Load<Role>(Role.BuiltIn.ProjectOwnerRoleId);
        projectOwnerRole.Description = "All user-level permissions, plus access to settings that control data ingestion, retention, dashboarding and alerting.";
        session.Store(projectOwnerRole);

        var ro = session.Load<Role>(Role.BuiltIn.ReadOnlyUserRoleId);
        ro.Description = "Basic read-only access to event data, dashboards, and alerts.";
        session.Store(ro);

        var rw = session.Load<Role>(Role.BuiltIn.ReadWriteUserRoleId);
        rw.Description = "Read access, plus editing of signals, dashboards, alerts, and personal preferences.";
        session.Store(rw);

        var user = session.Load<Role>(Role.BuiltIn.UserRoleId);
        user.Description = "Read/write access, plus permission to ingest events.";
        session.Store(user);
        
        // Every API key is stored again, including unchanged ones; only keys holding System gain
        // Organization.
        foreach (var apiKey in session.LoadAll<Data.Inputs.ApiKey>())
        {
#pragma warning disable CS0612
            if (apiKey.AssignedPermissions.Contains(Permission.System))
                apiKey.AssignedPermissions.Add(Permission.Organization);
#pragma warning restore CS0612
            session.Store(apiKey);
        }
    }
}
