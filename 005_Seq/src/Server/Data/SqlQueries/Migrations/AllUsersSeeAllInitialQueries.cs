/*
 * Migration 331 gives each user a UserSignalList, loading the existing one or creating it. It adds
 * the id of every SQL query and stores the list.
 */
using Seq.Server.Data.Signals.Legacy;
using Seq.Server.Data.Users;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.SqlQueries.Migrations;

[Migration(331, "Make default queries visible to all users")]
class AllUsersSeeAllInitialQueries : IMigration
{
    public void Apply(DocumentSession session)
    {
        var sqlQueries = session.LoadAll<SqlQuery>();

        foreach (var (userId, _) in session.Enumerate<User>())
        {
            if (!session.TryLoad(UserSignalList.MakeIdFor(userId), out UserSignalList? person))
                person = new UserSignalList(userId);

            // Queries are not filtered by description here, so every stored query is added to
            // every user's list.
            foreach (var sqlQuery in sqlQueries)
            {
                person.Add(sqlQuery.Id!);
            }
                
            session.Store(person);
        }
    }
}
