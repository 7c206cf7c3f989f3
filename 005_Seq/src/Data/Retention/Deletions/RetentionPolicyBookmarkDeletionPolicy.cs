/*
 * Deleting a retention policy is always allowed, and the deletion plan also removes the policy's
 * bookmark document.
 */
using System.Diagnostics.CodeAnalysis;

namespace Seq.Data.Retention.Deletions;

class RetentionPolicyBookmarkDeletionPolicy : IDeletionPolicy<RetentionPolicy>
{
    public bool CanDelete(RetentionPolicy document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        plan.ScheduleRemoveUnchecked<RetentionPolicyBookmark>(document.BookmarkId!);
        reason = null;
        return true;
    }
}
