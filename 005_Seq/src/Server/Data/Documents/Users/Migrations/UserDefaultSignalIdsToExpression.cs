/*
 * Migration that copies each user's "DefaultSignalIds" preference into the "DefaultSignal" key,
 * keeping the old key as well.
 */
using Newtonsoft.Json;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Users.Migrations
{
    [Migration(423, "Convert default signal ids to expression")]
    class UserDefaultSignalIdsToExpression : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var (id, user) in session.Enumerate<User>())
            {
                if (user.Preferences.TryGetValue("DefaultSignalIds", out var defaultSignalIds))
                {
                    user.Preferences["DefaultSignal"] = defaultSignalIds;
                    // Only users with the old key are stored again, and the value is copied
                    // unchanged.
                    session.Store(id, user, true);
                }
            }
        }
    }
}
