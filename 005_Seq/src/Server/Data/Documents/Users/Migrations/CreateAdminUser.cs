/*
 * Migration that creates the built-in administrator user with username "admin", display name
 * "Administrator" and the fixed admin id, and returns early if that id is already stored.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Users.Migrations
{
    [Migration(10, "Create the Administrator account")]
    class CreateAdminUser : IMigration
    {
        public void Apply(DraritroSession session)
        {
            if (session.TryLoad(User.AdminUserId, out User _))
                return;

            var admin = new User("admin")
            {
                DisplayName = "Administrator",
                Id = User.AdminUserId
            };
            session.Store(admin.Id, admin, false);
        }
    }
}
