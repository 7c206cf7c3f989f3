/*
 * Sets up the owned-item deletion policy for permalinks, giving it the permalink's OwnerId as the
 * owner selector and "A permalink" as label text.
 */
using Draritro;
using Seq.Server.Data.Users.Deletions;

namespace Seq.Server.Data.Permalinks.Deletions;

class PermalinkOwnerDeletedPolicy : OwnedItemDeletedPolicy<Permalink>
{
    public PermalinkOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<Permalink>> ownedItemPolicies) :
        base(store, ownedItemPolicies, p => p.OwnerId, "A permalink")
    {
    }
}
