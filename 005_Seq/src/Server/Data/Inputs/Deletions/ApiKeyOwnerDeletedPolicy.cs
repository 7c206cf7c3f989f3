/*
 * Sets up the owned-item deletion policy for API keys, giving it the key's OwnerId as the owner
 * selector and "An API key" as label text.
 */
using Draritro;
using Seq.Server.Data.Users.Deletions;

namespace Seq.Server.Data.Inputs.Deletions;

class ApiKeyOwnerDeletedPolicy : OwnedItemDeletedPolicy<ApiKey>
{
    public ApiKeyOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<ApiKey>> ownedItemPolicies) :
        base(store, ownedItemPolicies, k => k.OwnerId, "An API key")
    {
    }
}
