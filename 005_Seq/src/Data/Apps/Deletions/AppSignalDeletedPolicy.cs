/*
 * Deletion rule that blocks removing a signal while any app instance's streamed signal expression
 * references it, and names each blocking instance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Data.Signals;
using Seq.Metastore;

namespace Seq.Data.Apps.Deletions;

class AppSignalDeletedPolicy : IDeletionPolicy<Signal>
{
    readonly DocumentSession _store;

    public AppSignalDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        // An instance with no streamed signal expression yields null here, which `?? false` counts
        // as not referencing the signal, so it never blocks deletion.
        var affectedInstances = _store.LoadAll<AppInstance>()
            .Where(a => a.StreamedSignalExpression?.References(document.Id) ?? false)
            .ToList();
    
        if (affectedInstances.Count == 0)
        {
            reason = null;
            return true;
        }
    
        // Two blocking instances titled A and B with ids x and y produce "A (x), B (y)".
        var appInstances = string.Join(", ", affectedInstances.Select(a => a.Title + " (" + a.Id + ")"));
        reason = $"The signal is in use by app instances: {appInstances}.";
        return false;
    }
}
