/*
 * Adds the ID of every stored Query to every user's UserSignalList, creating a list for any user
 * who lacks one, then stores each list.
 */
using Seq.Metastore;
using Seq.Data.Signals.Legacy;
using Seq.Data.Users;
using Seq.Metastore.Migration;

namespace Seq.Data.Queries.Migrations;

[Migration(331, "Make default queries visible to all users")]
class AllUsersSeeAllInitialQueries : IMigration
{
    public void Apply(DocumentSession session)
    {
        var signalIds = session.LoadAll<Query>();
        var allUsers = session.LoadAll<User>();
        
        foreach (var user in allUsers)
        {
            // A user with no list yet gets a new one built from their ID, so the Store call below
            // saves it for the first time.
            if (!session.TryLoad<UserSignalList>(UserSignalList.MakeIdFor(user.Id), out var list))
                list = new UserSignalList(user.Id);

            // Despite its name, signalIds holds the loaded Query documents, and only their Id
            // values are added.
            foreach (var signal in signalIds)
                list.Add(signal.Id);
            
            session.Store(list);
        }
    }
}
