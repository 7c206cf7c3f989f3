/*
 * Deletion guard for signals: deleting a signal is refused while any stored retention policy's
 * RemovedSignalExpression references the signal's id, and the refusal comes with a reason.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Draritro;
using Seq.Server.Data.Documents.Signals;

namespace Seq.Server.Data.Documents.Retention.Deletions
{
    class RetentionPolicySignalDeletedPolicy : IDeletionPolicy<Signal>
    {
        readonly IDocumentSession _store;

        public RetentionPolicySignalDeletedPolicy(IDocumentSession store)
        {
            _store = store;
        }

        public bool CanDelete([NotNull] Signal document, out string reason, out Action doIt)
        {
            // No follow-up action is ever supplied, whether the deletion is allowed or refused.
            doIt = null;
            
            // Policies without an expression count as not referring, via the null-conditional call
            // and ?? false.
            var referring = _store.Enumerate<RetentionPolicy>().Where(
                a => a.Value.RemovedSignalExpression?.References(document.Id) ?? false);
            if (referring.Count() != 0)
            {
                reason = "The signal is used in one or more retention policies.";
                return false;
            }

            reason = null;
            return true;
        }
    }
}
