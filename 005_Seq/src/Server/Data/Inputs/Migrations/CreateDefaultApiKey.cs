/*
 * Stores an API key built with "None" under the fixed id apikey-default, unless a key with that id
 * already loads. Rerunning it therefore leaves an existing key unchanged.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Inputs.Migrations;

[Migration(405, "Create the default API key")]
class CreateDefaultApiKey : IMigration
{
    public void Apply(DocumentSession session)
    {
        if (session.TryLoad("apikey-default", out ApiKey _))
            return;

        var apiKey = new ApiKey("None")
        {
            Id = "apikey-default"
        };

        session.Store(apiKey);
    }
}
