/*
 * Loads the API key with the fixed id apikey-default, sets its title to "Unauthenticated" and
 * passes it back to session.Store.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Shared;
using Seq.Server.Data.Users;

namespace Seq.Server.Data.Inputs.Migrations;

[Migration(601, "Rename the default API key")]
class RenameDefaultApiKey : IMigration
{
    public void Apply(DocumentSession session)
    {
        var key = session.Load<ApiKey>("apikey-default");
        key.Title = "Unauthenticated";
        session.Store(key);
    }
}
