/*
 * Applies the shared owned-item deletion rules to dashboards when their owner is deleted, passing
 * OwnerId as the owner selector and "A dashboard" as the item label.
 */
using Draritro;
using Seq.Server.Data.Users;
using Seq.Server.Data.Users.Deletions;

namespace Seq.Server.Data.Dashboarding.Deletions;

class DashboardOwnerDeletedPolicy : OwnedItemDeletedPolicy<Dashboard>
{
    public DashboardOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<Dashboard>> ownedItemPolicies) : base(
        store,
        ownedItemPolicies,
        d => d.OwnerId,
        "A dashboard")
    {
    }
}
