/*
 * Loads the default API key with Load rather than TryLoad, with no existence check, then sets its
 * title and stores it.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Inputs.Migrations;

[Migration(601, "Rename the default API key")]
// ReSharper disable once UnusedType.Global
class RenameDefaultApiKey : IMigration
{
    public void Apply(DocumentSession session)
    {
        var apiKey = session.Load<ApiKey>(ApiKey.DefaultApiKeyId);
        apiKey.Title = "Unauthenticated";
        session.Store(apiKey);
    }
}
