/*
 * Creates the API key with id DefaultApiKeyId and title None only if it doesn't already exist, so
 * a second run stores nothing new.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Inputs.Migrations;

[Migration(405, "Create the default API key")]
// ReSharper disable once UnusedType.Global
class CreateDefaultApiKey : IMigration
{
    public void Apply(DocumentSession session)
    {
        if (session.TryLoad<ApiKey>(ApiKey.DefaultApiKeyId, out _)) return;
        var apiKey = new ApiKey("None")
        {
            Id = ApiKey.DefaultApiKeyId
        };
        session.Store(apiKey);
    }
}
