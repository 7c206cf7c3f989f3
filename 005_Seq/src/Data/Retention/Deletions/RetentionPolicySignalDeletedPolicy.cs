/*
 * Blocks deleting a signal while any retention policy's RemovedSignalExpression references it,
 * giving a reason; otherwise it allows the deletion.
 */
using Seq.Metastore;
using System.Diagnostics.CodeAnalysis;
using Seq.Data.Signals;

namespace Seq.Data.Retention.Deletions;

class RetentionPolicySignalDeletedPolicy : IDeletionPolicy<Signal>
{
    readonly DocumentSession _store;

    public RetentionPolicySignalDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        // Loads every retention policy and counts those that reference the signal ID; a policy
        // without an expression gives null here, which is not true, so it is not counted.
        var referenceCount = _store.LoadAll<RetentionPolicy>().Where(a => a.RemovedSignalExpression?.References(document.Id) == true).ToList().Count;
        if (referenceCount == 0)
        {
            reason = null;
            return true;
        }

        reason = "The signal is used in one or more retention policies.";
        return false;
    }
}
