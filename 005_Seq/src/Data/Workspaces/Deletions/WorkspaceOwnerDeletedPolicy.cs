/*
 * Applies the owned-item user deletion check to workspaces, matching on their OwnerId.
 */
using Seq.Data.Users.Deletions;
using Seq.Metastore;

namespace Seq.Data.Workspaces.Deletions;

class WorkspaceOwnerDeletedPolicy : OwnedItemDeletedPolicy<Workspace>
{
    public WorkspaceOwnerDeletedPolicy(DocumentSession store)
        : base(store, p => p.OwnerId, "A workspace")
    {
    }
}
