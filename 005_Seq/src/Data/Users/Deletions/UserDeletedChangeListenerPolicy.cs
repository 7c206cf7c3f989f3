using System.Diagnostics.CodeAnalysis;
using Seq.Features.Users;
using Seq.Metastore;

namespace Seq.Data.Users.Deletions;

/// <summary>
/// Tells the user change listener about a removed user only once the deletion has actually taken
/// effect.
/// </summary>
class UserDeletedChangeListenerPolicy(DocumentSession store, Lazy<UserChangeListener> changeListener)
    : DeletionPolicy(store), IDeletionPolicy<User>
{
    public bool CanDelete(User document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        var userId = document.Id;

        // Runs after the plan completes, whether or not the transaction committed.
        plan.Finally(() =>
        {
            // We need to be careful, as the transaction might have been rolled back.
            if (Store.TryLoad<User>(userId, out _))
                return;

            // Resolve the lazy *inside* the callback, as we don't want rolled-back transactions to have changed
            // application state...
            changeListener.Value.OnRemoved(document);
        });

        reason = null;
        return true;
    }
}
