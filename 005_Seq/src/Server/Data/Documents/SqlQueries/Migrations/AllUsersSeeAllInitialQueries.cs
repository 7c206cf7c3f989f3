/*
 * Migration that adds every stored SQL query as a non-creator watched entry in each user's signal
 * list, creating the list when a user has none.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.SqlQueries.Migrations
{
    [Migration(331, "Make default queries visible to all users")]
    public class AllUsersSeeAllInitialQueries : IMigration
    {
        public void Apply(DraritroSession session)
        {
            // Queries are loaded once and reused for every user.
            var queries = session.LoadAll<SqlQuery>();

            foreach (var (id, _) in session.Enumerate<User>())
            {
                if (!session.TryLoad(UserSignalList.MakeIdFor(id), out UserSignalList? list))
                    list = new UserSignalList(id);

                // A query id already in a user's list makes Add throw.
                foreach (var query in queries)
                    list.Add(query.Id, isCreator: false);

                session.Update(list);
            }
        }
    }
}
