using System;
using Seq.Data.Shared;
using Seq.Metastore;

namespace Seq.Data.Apps.Deletions;

internal class InstanceDeleteBookmarkPolicy(DocumentSession store) : IDeletionPolicy<AppInstance>
{
    readonly DocumentSession _store = store;

    public bool CanDelete(AppInstance document, DeletionPlan plan, out string? reason)
    {
        reason = null;
        // The bookmark, where the instance has one, is removed only when the plan is applied.
        if (document.BookmarkId != null)
            plan.ScheduleUpdateUnchecked(() => _store.Remove<Bookmark>(document.BookmarkId));

        // Never blocks the deletion.
        return true;
    }
}
