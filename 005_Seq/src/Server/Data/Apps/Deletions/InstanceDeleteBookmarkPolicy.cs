/*
 * Always allows an app instance to be deleted and returns an action that removes the instance's
 * bookmark document by its BookmarkId.
 */
using Draritro;
using Draritro.Documents;

namespace Seq.Server.Data.Apps.Deletions;

class InstanceDeleteBookmarkPolicy : IDeletionPolicy<AppInstance>
{
    readonly DocumentSession _store;

    public InstanceDeleteBookmarkPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(AppInstance document, out string? reason, out Action? doIt)
    {
        reason = null;
        // The lambda captures the instance, so BookmarkId is read when the action runs, not when
        // CanDelete returns.
        doIt = () => _store.Remove(document.BookmarkId!);
        return true;
    }
}
