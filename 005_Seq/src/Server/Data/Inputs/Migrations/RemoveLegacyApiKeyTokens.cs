/*
 * Removes a leftover Token entry from each API key's extension data. A key is stored only when
 * Remove reports that the entry was there.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Users;

namespace Seq.Server.Data.Inputs.Migrations;

[Migration(600, "Remove legacy API key tokens")]
class RemoveLegacyApiKeyTokens : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var key in session.LoadAll<ApiKey>())
        {
            if (key.ExtensionData != null && key.ExtensionData.Remove("Token"))
            {
                session.Store(key);
            }
        }
    }
}
