/*
 * Decides whether a hosted app can be deleted by asking every app-instance deletion policy about
 * each instance whose AppId matches the app's id. The first refusal stops the check and is passed
 * up with a prefix. When all policies agree, the returned action first runs each collected
 * instance cleanup action and then removes the instance documents themselves. Nothing is changed
 * until the caller invokes that action.
 */
using Draritro;
using Draritro.Documents;

namespace Seq.Server.Data.Apps.Deletions;

class InstanceAppDeletedPolicy : IDeletionPolicy<HostedApp>
{
    readonly DocumentSession _store;
    readonly IEnumerable<IDeletionPolicy<AppInstance>> _instancePolicies;

    public InstanceAppDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<AppInstance>> instancePolicies)
    {
        _store = store;
        _instancePolicies = instancePolicies;
    }

    public bool CanDelete(HostedApp document, out string? reason, out Action? doIt)
    {
        doIt = null;
        var instances = _store.Enumerate<AppInstance>().Where(a => a.Value.AppId == document.Id).ToList();

        var deleteInstances = new List<Action>();

        foreach (var instance in instances)
        {
            foreach (var policy in _instancePolicies)
            {
                // A refusal returns at once, and the actions collected so far are dropped without
                // running.
                if (!policy.CanDelete(instance.Value, out var instanceReason, out var instanceDoIt))
                {
                    reason = "An instance of the app can't be deleted: " + instanceReason;
                    return false;
                }
                
                // One action is collected per instance per policy, so two instances and three
                // policies give six actions.
                deleteInstances.Add(instanceDoIt!);
            }
        }
        
        doIt = () =>
        {
            foreach (var deleteInstance in deleteInstances)
            {
                deleteInstance();
            }
            
            // Instances are removed only after all their cleanup actions have run.
            foreach (var instance in instances)
            {
                // Removal uses the keys captured during the check, not a fresh lookup.
                _store.Remove(instance.Key);
            }
        };

        reason = null;
        return true;
    }
}
