/*
 * Renames the auth provider of each user whose provider is the Azure Active Directory value to the
 * Microsoft Entra ID value. Only users that change are written back with Store.
 */
using Seq.Metastore;

namespace Seq.Data.Users.Migrations
{
    [Migration.Migration(20240326, "Move Azure Active Directory users to Entra ID")]
    class MoveAzureADUsersToEntraID : Metastore.Migration.IMigration
    {
        public void Apply(DocumentSession session)
        {
            foreach (var user in session.LoadAll<User>())
            {
                #pragma warning disable CS0618
                if (user.AuthProvider == "Azure Active Directory")
                {
                    user.AuthProvider = "Microsoft Entra ID";
                    session.Store(user);
                }
                #pragma warning restore CS0618
            }
        }
    }
}
