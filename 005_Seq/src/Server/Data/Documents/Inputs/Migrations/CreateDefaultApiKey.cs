/*
 * Migration that stores a key titled "None" under DefaultApiKeyId, with its generated token
 * overwritten by null. If a document already has that id, the store is left untouched.
 */
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Inputs.Migrations
{
    [Migration(405, "Create the default API key")]
    class CreateDefaultApiKey : IMigration
    {
        public void Apply(DraritroSession session)
        {
            if (session.TryLoad<ApiKey>(ApiKey.DefaultApiKeyId, out var _))
                return;

            var defaultApiKey = new ApiKey("None")
            {
                Id = ApiKey.DefaultApiKeyId,
                Token = null
            };

            session.Store(defaultApiKey.Id, defaultApiKey);
        }
    }
}
