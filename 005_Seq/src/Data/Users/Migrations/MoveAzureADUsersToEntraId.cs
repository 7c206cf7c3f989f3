/*
 * Migration that renames the auth provider on users from "Azure Active Directory" to "Microsoft
 * Entra ID", storing only the users it changes.
 */
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;

namespace Seq.Data.Users.Migrations;

[Migration(20240326, "Move Azure Active Directory users to Entra ID")]
class MoveAzureADUsersToEntraId : IMigration
{
    public void Apply(DocumentSession session)
    {
        var users = session.LoadAll<User>();
        foreach(var user in users)
        {
            if (user.AuthProvider == "Azure Active Directory")
            {
                user.AuthProvider = "Microsoft Entra ID";
                session.Store(user);
            }
        }
    }
}
