/*
 * Migration 335 adds every signal whose Description equals CreateInitialSignals.Description to
 * each user's signal list. It creates the list when the user has none and saves it through Update.
 */
using System.Linq;
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.Signals.Migrations
{
    [Migration(335, "Make default signals visible to all users")]
    public class AllUsersSeeAllInitialSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            // This query is lazy, so it runs again for every user inside the loop.
            var defaultSignals = session.LoadAll<Signal>().Where(s => s.Description == CreateInitialSignals.Description);

            foreach (var chunk in session.Enumerate<User>())
            {
                UserSignalList signalList;
                if (!session.TryLoad<UserSignalList>(UserSignalList.MakeIdFor(chunk.Key), out signalList))
                    signalList = new UserSignalList(chunk.Key);

                foreach (var signal in defaultSignals)
                    signalList.Add(signal.Id, false);

                session.Update(signalList);
            }
        }
    }
}
