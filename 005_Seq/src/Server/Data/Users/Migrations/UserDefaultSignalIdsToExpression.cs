/*
 * Copies each user's DefaultSignalIds preference, unchanged, to a DefaultSignal key and stores the
 * user. The old key remains, and users without it are not stored.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data;

namespace Seq.Server.Data.Users.Migrations;

[Migration(423, "Convert default signal ids to expression")]
class UserDefaultSignalIdsToExpression : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (id, entity) in session.Enumerate<User>())
        {
            if (entity.Preferences.TryGetValue("DefaultSignalIds", out var value))
            {
                entity.Preferences["DefaultSignal"] = value;
                session.Store(entity);
            }
        }
    }
}
