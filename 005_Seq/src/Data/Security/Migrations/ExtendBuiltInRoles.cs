/*
 * Renames the User role to show its read/write/ingest scope and adds two narrower built-in roles:
 * read/write, and read-only.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Security.Migrations;

[Migration(515, "Extend the built-in roles")]
class ExtendBuiltInRoles : IMigration
{
    public void Apply(DocumentSession session)
    {
        // This loads the User role that migration 8 created; the Role.Title setter throws on a
        // blank title.
        var user = session.Load<Role>(Role.BuiltIn.UserRoleId);
        user.Title = "User (read/write/ingest)";
        session.Store(user);

        var readWriteUser = new Role("User (read/write)")
        {
            Id = Role.BuiltIn.ReadWriteUserRoleId,
            Permissions = { Permission.Read, Permission.Write }
        };
        session.Store(readWriteUser);
        
        var readOnlyUser = new Role("User (read-only)")
        {
            Id = Role.BuiltIn.ReadOnlyUserRoleId,
            Permissions = { Permission.Read }
        };
        session.Store(readOnlyUser);
    }
}
