/*
 * Migration 335 loads every signal once, then for each user loads that user's UserSignalList, or
 * creates one if none exists. It adds each signal described as "Automatically created" and stores
 * the list.
 */
using System.Linq;
using Seq.Server.Data.Signals.Legacy;
using Seq.Server.Data.Users;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(335, "Make default signals visible to all users")]
class AllUsersSeeAllInitialSignals : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Loaded once before the user loop, so every user is matched against the same set of
        // signals. A list is stored even when no signal matches.
        var signals = session.LoadAll<Signal>();

        foreach (var (userId, _) in session.Enumerate<User>())
        {
            if (!session.TryLoad(UserSignalList.MakeIdFor(userId), out UserSignalList? person))
                person = new UserSignalList(userId);

            foreach (var signal in signals.Where(s => s.Description == "Automatically created"))
            {
                person.Add(signal.Id!, false);
            }
                
            session.Store(person);
        }
    }
}
