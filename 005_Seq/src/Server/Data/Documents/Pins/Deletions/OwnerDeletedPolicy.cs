/*
 * Decides whether a user can be deleted by checking every permalink that user owns against each
 * permalink deletion policy. If all policies agree, it returns one deferred action that runs the
 * collected per-permalink actions and then removes those permalinks from the session. This method
 * writes nothing to the session itself; the caller must invoke the returned action to apply the
 * deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draritro;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.Pins.Deletions
{
    public class OwnerDeletedPolicy : IDeletionPolicy<User>
    {
        readonly IDocumentSession _store;
        readonly IEnumerable<IDeletionPolicy<Permalink>> _pinPolicies;

        public OwnerDeletedPolicy(IDocumentSession store, IEnumerable<IDeletionPolicy<Permalink>> pinPolicies)
        {
            _store = store;
            _pinPolicies = pinPolicies;
        }

        public bool CanDelete(User document, out string? reason, out Action? doIt)
        {
            doIt = null;
            var pins = _store.Enumerate<Permalink>()
                             .Where(a => a.Value.OwnerId == document.Id)
                             .ToList();

            var deletePins = new List<Action>();

            foreach (var (_, value) in pins)
            {
                foreach (var p in _pinPolicies)
                {
                    // The first refusal from any policy on any permalink stops the scan and
                    // reports that policy's reason with a prefix, leaving the action null.
                    if (!p.CanDelete(value, out var r, out var d))
                    {
                        reason = "A permalink owned by the user can't be deleted: " + r;
                        return false;
                    }

                    // One action is collected per permalink per policy, so two permalinks and
                    // three policies give six actions, all run before any permalink is removed.
                    deletePins.Add(d!);
                }
            }

            doIt = () =>
            {
                foreach (var doPin in deletePins)
                    doPin();

                foreach (var (key, _) in pins)
                    _store.Remove(key);
            };
            reason = null;
            return true;
        }
    }
}
