/*
 * Base deletion policy for users. It finds every TOwned document whose owner id, read through the
 * supplied delegate, equals the user's id. It then asks each registered policy for that type
 * whether the item may go, and refuses the user's deletion at the first refusal. Otherwise it
 * returns an action that runs the collected per-item actions and then removes the owned documents.
 * Nothing changes until the caller invokes that action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draritro;

namespace Seq.Server.Data.Users.Deletions;

abstract class OwnedItemDeletedPolicy<TOwned> : IDeletionPolicy<User> where TOwned : Document
{
    private readonly DocumentSession _store;
    private readonly IEnumerable<IDeletionPolicy<TOwned>> _ownedItemPolicies;
    private readonly Func<TOwned, string?> _getOwnerId;
    private readonly string _ownedItemName;

    protected OwnedItemDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<TOwned>> ownedItemPolicies, Func<TOwned, string?> getOwnerId, string ownedItemName)
    {
        _store = store;
        _ownedItemPolicies = ownedItemPolicies;
        _getOwnerId = getOwnerId;
        _ownedItemName = ownedItemName;
    }

    public bool CanDelete(User document, out string? reason, out Action? doIt)
    {
        doIt = null;
        
        // ToList fixes the set of owned items at check time; the returned action removes exactly
        // these.
        var owned = _store.Enumerate<TOwned>()
            .Where(a => _getOwnerId(a.Value) == document.Id)
            .ToList();

        var deleteOwned = new List<Action>();
        
        foreach (var owner in owned)
        {
            foreach (var policy in _ownedItemPolicies)
            {
                // The first refusal ends the check and leaves doIt null. For example, the reason
                // becomes "A query owned by the user can't be deleted: " followed by the policy's
                // own reason.
                if (!policy.CanDelete(owner.Value, out var ownedReason, out var maybeDoIt))
                {
                    reason = $"{_ownedItemName} owned by the user can't be deleted: " + ownedReason;
                    return false;
                }

                if (maybeDoIt != null)
                    deleteOwned.Add(maybeDoIt);
            }
        }
        
        // Make sure owned items are deleted when the user is deleted
        doIt = () =>
        {
            // Per-item cleanup runs before the owned documents are removed. When the user owns
            // nothing, the action does nothing.
            foreach (var x in deleteOwned) x();
            foreach (var owner in owned)
            {
                _store.Remove(owner.Key);
            }
        };

        reason = null;
        return true;
    }
}
