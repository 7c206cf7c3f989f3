/*
 * Migration that loads the built-in administrator account by its fixed id, sets its administrator
 * flag and stores it again.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.Users.Migrations
{
    [Migration(11, "Update permissions for the Administrator account")]
    class AdminUserIsAdmin : IMigration
    {
        public void Apply(DraritroSession session)
        {
            var admin = session.Load<User>(User.AdminUserId);
            admin.IsAdministrator = true;
            session.Store(admin.Id, admin, false);
        }
    }
}
