/*
 * Applies the owned-item deletion policy to signals. It matches a signal to its owner through
 * OwnerId, passes "A signal" as the item label, and forwards the signal-specific deletion policies
 * to the base.
 */
using Draritro;

using Seq.Server.Data.Users.Deletions;

namespace Seq.Server.Data.Signals.Deletions;

class SignalOwnerDeletedPolicy : OwnedItemDeletedPolicy<Signal>
{
    public SignalOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<Signal>> ownedItemPolicies)
        : base(store, ownedItemPolicies, p => p.OwnerId, "A signal")
    {
    }
}
