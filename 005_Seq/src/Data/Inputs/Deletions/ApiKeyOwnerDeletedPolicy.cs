/*
 * Applies the owned-item deletion policy to API keys, using OwnerId as the owner.
 */
using Seq.Data.Users.Deletions;
using Seq.Metastore;

namespace Seq.Data.Inputs.Deletions
{
    class ApiKeyOwnerDeletedPolicy(DocumentSession store)
        : OwnedItemDeletedPolicy<ApiKey>(store, k => k.OwnerId, "An API key");
}
