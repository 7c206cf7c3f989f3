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
        // The bookmark is removed only when the plan is applied.
        plan.ScheduleUpdateUnchecked(() => _store.Remove<Bookmark>(document.BookmarkId!));

        // Never blocks the deletion.
        return true;
    }
}
