/*
 * Base user-deletion policy that checks the documents of type TOwned which the user owns before
 * the user can be deleted.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Metastore;

namespace Seq.Data.Users.Deletions;

abstract class OwnedItemDeletedPolicy<TOwned> : DeletionPolicy, IDeletionPolicy<User>
    where TOwned : Document
{
    readonly Func<TOwned, string?> _getOwnerId;
    readonly string _ownedItemName;

    protected OwnedItemDeletedPolicy(DocumentSession store, Func<TOwned, string?> getOwnerId, string ownedItemName) : base(store)
    {
        _getOwnerId = getOwnerId;
        _ownedItemName = ownedItemName;
    }

    public bool CanDelete(User document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        // Every TOwned is loaded and filtered in memory using the supplied owner selector; the
        // reason reads, for example, "A workspace owned by the user can't be deleted".
        var owned = Store.LoadAll<TOwned>().Where(a => _getOwnerId(a) == document.Id).ToList();
        return CanDeleteDependentDocuments(owned, plan, _ownedItemName + " owned by the user can't be deleted", out reason);
    }
}
