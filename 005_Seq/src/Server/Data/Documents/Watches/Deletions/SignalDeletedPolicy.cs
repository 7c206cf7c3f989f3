/*
 * Decides whether a signal can be deleted by checking each watch whose SignalIds include it
 * against every registered watch deletion policy. Nothing is deleted during the check. If every
 * policy agrees, the method returns one action that runs the policies' delete actions and then
 * removes those watches from the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Server.Data.Documents.Signals;
using Draritro;

namespace Seq.Server.Data.Documents.Watches.Deletions
{
    public class SignalDeletedPolicy : IDeletionPolicy<Signal>
    {
        readonly IDocumentSession _store;
        readonly IEnumerable<IDeletionPolicy<Watch>> _watchPolicies;

        public SignalDeletedPolicy(
            IDocumentSession store,
            IEnumerable<IDeletionPolicy<Watch>> watchPolicies)
        {
            _store = store;
            _watchPolicies = watchPolicies;
        }

        public bool CanDelete(Signal document, out string reason, out Action doIt)
        {
            doIt = null;

            // ToList fixes the set of dependent watches at check time, so the returned action
            // removes exactly the watches that were checked.
            var watches = _store.Enumerate<Watch>()
                .Where(a => a.Value.SignalIds.Contains(document.Id))
                .ToList();

            var deleteWatches = new List<Action>();
            foreach (var watch in watches)
            {
                foreach (var policy in _watchPolicies)
                {
                    Action deleteAction;
                    // The first policy that refuses ends the whole check. One undeletable watch
                    // therefore blocks the signal's deletion, and that policy's reason is returned
                    // with a prefix.
                    if (!policy.CanDelete(watch.Value, out reason, out deleteAction))
                    {
                        reason = "A watch dependent on the signal can't be deleted: " + reason;
                        return false;
                    }

                    deleteWatches.Add(deleteAction);
                }
            }

            // The policies' actions run before the watch documents are removed. If no watch uses
            // the signal, the action does nothing.
            doIt = () =>
            {
                foreach (var x in deleteWatches)
                    x();

                foreach (var watch in watches)
                    _store.Remove(watch.Key);
            };
            reason = null;
            return true;
        }
    }
}
