/*
 * When a workspace is deleted, finds the users whose DefaultWorkspaceId preference points at it
 * and schedules an update on the deletion plan to clear that preference. Deletion is never
 * blocked.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Data.Workspaces;
using Seq.Metastore;

namespace Seq.Data.Users.Deletions;

class UserDefaultWorkspaceDeletedPolicy : IDeletionPolicy<Workspace>
{
    readonly DocumentSession _store;

    public UserDefaultWorkspaceDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Workspace document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        var users = _store.LoadAll<User>().Where(u => IsDefaultWorkspace(u, document));
        foreach (var user in users)
        {
            // The update checks the user again as loaded at that point. If it still points here,
            // it sets the preference to null rather than removing it.
            plan.ScheduleUpdate<User>(user.Id, current =>
            {
                if (!IsDefaultWorkspace(current, document)) return false;

                current.Preferences["DefaultWorkspaceId"] = null;
                return true;
            });
        }

        reason = null;
        return true;
    }

    static bool IsDefaultWorkspace(User user, Workspace workspace)
    {
        // We just treat `null` as an absence of a value, but don't clean it up.
        if (user.Preferences.TryGetValue("DefaultWorkspaceId", out var value) &&
            value is string workspaceId &&
            !string.IsNullOrWhiteSpace(workspaceId))
        {
            return workspaceId == workspace.Id;
        }

        return false;
    }
}
