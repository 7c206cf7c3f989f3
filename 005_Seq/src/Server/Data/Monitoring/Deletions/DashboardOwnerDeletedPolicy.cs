/*
 * Applies the generic owned-item deletion policy to dashboards, passing it each dashboard's
 * OwnerId as the owner, the label "A dashboard" and the dashboard deletion policies.
 */
using System.Collections.Generic;
using Seq.Server.Data.Users;
using Seq.Server.Data.Users.Deletions;
using Draritro;

namespace Seq.Server.Data.Monitoring.Deletions
{
    class DashboardOwnerDeletedPolicy : OwnedItemDeletedPolicy<Dashboard>
    {
        public DashboardOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<Dashboard>> ownedItemPolicies) :
            base(store, ownedItemPolicies, d => d.OwnerId, "A dashboard")
        {
        }
    }
}
