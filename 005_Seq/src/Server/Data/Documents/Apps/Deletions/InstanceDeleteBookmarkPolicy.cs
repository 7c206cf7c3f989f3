/*
 * Never blocks deleting an app instance; its action removes the bookmark document named by the
 * instance's BookmarkId, and it runs only when the caller invokes it.
 */
using System;
using Draritro;

namespace Seq.Server.Data.Documents.Apps.Deletions
{
    class InstanceDeleteBookmarkPolicy : IDeletionPolicy<AppInstance>
    {
        readonly IDocumentSession _store;

        public InstanceDeleteBookmarkPolicy(IDocumentSession store)
        {
            _store = store;
        }

        public bool CanDelete(AppInstance document, out string reason, out Action doIt)
        {
            reason = null;

            doIt = () => _store.Remove(document.BookmarkId);
            return true;
        }
    }
}
