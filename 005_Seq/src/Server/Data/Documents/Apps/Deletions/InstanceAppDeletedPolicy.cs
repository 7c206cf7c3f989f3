/*
 * Decides whether a hosted app can be deleted by running every app instance deletion policy
 * against each instance of that app. The first refusal stops the check and returns that policy's
 * reason with a prefix. Otherwise it returns one action that runs all collected instance actions
 * and then removes the instance documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draritro;

namespace Seq.Server.Data.Documents.Apps.Deletions
{
    // Note that this actually deletes the app instances of the app, it doesn't just check for their existence

    class InstanceAppDeletedPolicy : IDeletionPolicy<HostedApp>
    {
        readonly IDocumentSession _store;
        readonly IEnumerable<IDeletionPolicy<AppInstance>> _instancePolicies;

        public InstanceAppDeletedPolicy(IDocumentSession store, IEnumerable<IDeletionPolicy<AppInstance>> instancePolicies)
        {
            _store = store;
            _instancePolicies = instancePolicies;
        }

        public bool CanDelete(HostedApp document, out string reason, out Action doIt)
        {
            doIt = null;

            // Instances are matched on an AppId equal to the app's document id; an app with no
            // instances yields an action that removes nothing.
            var instances = _store.Enumerate<AppInstance>().Where(a => a.Value.AppId == document.Id).ToList();
            var deleteInstances = new List<Action>();

            foreach (var instance in instances)
            {
                foreach (var policy in _instancePolicies)
                {
                    Action doInstance;
                    string why;
                    if (!policy.CanDelete(instance.Value, out why, out doInstance))
                    {
                        reason = "An instance of the app can't be deleted: " + why;
                        return false;
                    }
                    
                    deleteInstances.Add(doInstance);
                }
            }

            // Nothing is removed until the caller invokes doIt; the per-instance actions, such as
            // bookmark removal, run before the instance documents themselves are removed.
            doIt = () =>
            {
                foreach (var doit in deleteInstances)
                    doit();

                foreach (var instance in instances)
                    _store.Remove(instance.Key);
            };

            reason = null;
            return true;
        }
    }
}
