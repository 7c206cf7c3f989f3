/*
 * Never blocks the deletion of a workspace. The returned action scans all users, sets to null any
 * DefaultWorkspaceId preference equal to this workspace's id, and stores each user it changed.
 */
using System;
using Seq.Server.Data.Workspaces;
using Draritro;

namespace Seq.Server.Data.Users.Deletions;

class UserDefaultWorkspaceDeletedPolicy : IDeletionPolicy<Workspace>
{
    readonly DocumentSession _store;

    public UserDefaultWorkspaceDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Workspace document, out string? reason, out Action? doIt)
    {
        doIt = () =>
        {
            foreach (var (_, user) in _store.Enumerate<User>())
            {
                // Values that are not strings, or that are blank, are left alone. The key stays in
                // the dictionary with a null value.
                if (user.Preferences.TryGetValue(User.DefaultWorkspacePreference, out var value) && value is string s && !string.IsNullOrWhiteSpace(s) && s == document.Id)
                {
                    user.Preferences[User.DefaultWorkspacePreference] = null;
                    _store.Store(user);
                }
            }
        };

        reason = null;
        return true;
    }
}
