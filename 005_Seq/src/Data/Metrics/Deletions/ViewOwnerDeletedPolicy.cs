/*
 * Applies the owned-item deletion policy to views, using OwnerId as the owner.
 */
using Seq.Data.Users.Deletions;
using Seq.Metastore;

namespace Seq.Data.Metrics.Deletions
{
    class ViewOwnerDeletedPolicy(DocumentSession store)
        : OwnedItemDeletedPolicy<View>(store, v => v.OwnerId, "A view");
}
