/*
 * Owned-item deletion rules for workspaces. A workspace is matched to a user through its OwnerId,
 * and refusals name it "A workspace".
 */
using System.Collections.Generic;
using Seq.Server.Data.Users.Deletions;
using Seq.Server.Data.Workspaces;
using Draritro;

namespace Seq.Server.Data.Workspaces.Deletions;

class WorkspaceOwnerDeletedPolicy : OwnedItemDeletedPolicy<Workspace>
{
    public WorkspaceOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<Workspace>> ownedItemPolicies)
        : base(store, ownedItemPolicies, p => p.OwnerId, "A workspace")
    {
    }
}
