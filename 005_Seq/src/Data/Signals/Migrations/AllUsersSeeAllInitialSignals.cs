/*
 * For every user, loads or creates their UserSignalList, adds each signal whose Description equals
 * CreateDefaultSignals.Description, then stores the list.
 */
using System.Linq;
using Seq.Data.Signals.Legacy;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Data.Signals.Migrations;

[Migration(335, "Make default signals visible to all users")]
class AllUsersSeeAllInitialSignals : IMigration
{
    public void Apply(DocumentSession session)
    {
        var allSignals = session.LoadAll<Signal>();
        foreach (var user in session.LoadAll<Users.User>())
        {
            // Add skips ids already present, so a default signal a user already watches is left
            // unchanged.
            if (!session.TryLoad<UserSignalList>(UserSignalList.MakeIdFor(user.Id), out var limit))
                limit = new UserSignalList(user.Id);

            foreach (var signal in allSignals.Where(s => s.Description == CreateDefaultSignals.Description))
                limit.Add(signal.Id, false);
            
            session.Store(limit);
        }
    }
}
