/*
 * Blocks deletion of a signal while any app instance's streamed signal expression references it;
 * an instance with no expression counts as not referencing it. No cleanup action is returned in
 * either case.
 */
using Seq.Server.Data.Signals;
using Draritro;
using Draritro.Documents;

namespace Seq.Server.Data.Apps.Deletions;

class AppSignalDeletedPolicy : IDeletionPolicy<Signal>
{
    readonly DocumentSession _store;

    public AppSignalDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }
    
    public bool CanDelete(Signal document, out string? reason, out Action? doIt)
    {
        doIt = null;
        
        var appInstances = _store.Enumerate<AppInstance>()
            .Where(a => a.Value.StreamedSignalExpression?.References(document.Id) ?? false)
            .ToList();

        if (appInstances.Count == 0)
        {
            reason = null;
            return true;
        }
        
        // Each blocking instance is listed as its title followed by its id in brackets, e.g.
        // "Alerts (i1), Errors (i2)".
        var instanceNames = string.Join(", ", appInstances.Select(a => a.Value.Title + " (" + a.Value.Id + ")"));
        reason = $"The signal is in use by app instances: {instanceNames}.";
        return false;
    }
}
