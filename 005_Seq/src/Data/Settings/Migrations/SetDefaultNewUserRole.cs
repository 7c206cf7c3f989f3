/*
 * Sets the new-user role list to the built-in User role alone, which overwrites any value stored
 * earlier.
 */
using Seq.Metastore;
using Seq.Data.Security;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(516, "Set the default roles for new users")]
class SetDefaultNewUserRole : IMigration
{
    public void Apply(DocumentSession session)
    {
        var defaults = session.Load<Configuration>("configuration-current");
        defaults.NewUserRoleIds = Role.BuiltIn.UserRoleId;
        session.Store(defaults);
    }
}
