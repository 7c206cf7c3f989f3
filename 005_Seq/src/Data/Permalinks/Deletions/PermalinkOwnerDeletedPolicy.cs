/*
 * Hooks permalinks into the shared owned-item deletion policy, passing each permalink's OwnerId as
 * the owner selector and "A permalink" as its label.
 */
using Seq.Metastore;
using Seq.Data.Users.Deletions;

namespace Seq.Data.Permalinks.Deletions;

class PermalinkOwnerDeletedPolicy : OwnedItemDeletedPolicy<Permalink>
{
    public PermalinkOwnerDeletedPolicy(DocumentSession store) :
        base(store, p => p.OwnerId, "A permalink")
    {
    }
}
