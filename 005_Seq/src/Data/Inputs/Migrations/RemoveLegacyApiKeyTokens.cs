using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Inputs.Migrations;

[Migration(600, "Remove legacy API key tokens")]
// ReSharper disable once UnusedType.Global
class RemoveLegacyApiKeyTokens : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Updating the verification step to use salted hashes.
        // Removes the "Token" extension data field from all API keys so they will be resaved with the new format.
        foreach (var apiKey in session.LoadAll<ApiKey>())
        {
            // Only keys that actually held a legacy "Token" are re-stored; the others are left
            // untouched.
            if (apiKey.ExtensionData != null && apiKey.ExtensionData.Remove("Token"))
            {
                session.Store(apiKey);
            }
        }
    }
}
