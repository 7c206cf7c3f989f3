/*
 * Stores the first two built-in roles, Administrator and User, under the fixed IDs in
 * Role.BuiltIn; later migrations load them by those IDs.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Security.Migrations;

[Migration(8, "Create the built-in roles")]
class CreateBuiltInRoles : IMigration
{
    public void Apply(DocumentSession session)
    {
        // The initial administrator gets Setup; step 851 later strips it.
        var administrator = new Role("Administrator")
        {
            Id = Role.BuiltIn.AdministratorRoleId,
#pragma warning disable CS0612
#pragma warning disable CS0618
            Permissions = { Permission.Ingest, Permission.Read, Permission.Setup, Permission.Write }
#pragma warning restore CS0618
#pragma warning restore CS0612
        };
        session.Store(administrator);
        
        // User holds Ingest, Read and Write, which is the administrator's set without Setup;
        // migration 515 later changes its title.
        var user = new Role("User")
        {
            Id = Role.BuiltIn.UserRoleId,
            Permissions = { Permission.Ingest, Permission.Read, Permission.Write }
        };
        session.Store(user);
    }
}
