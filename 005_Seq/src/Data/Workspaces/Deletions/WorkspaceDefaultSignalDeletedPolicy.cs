/*
 * Deletion policy for signals that never blocks deletion. It schedules each workspace whose
 * default signal expression references the signal to have that reference removed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Data.Signals;
using Seq.Features.Security;
using Seq.Metastore;

namespace Seq.Data.Workspaces.Deletions;

class WorkspaceDefaultSignalDeletedPolicy : IDeletionPolicy<Signal>
{
    readonly DocumentSession _store;

    public WorkspaceDefaultSignalDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        var signalId = document.Id;

        foreach (var workspace in _store.LoadAll<Workspace>().Where(workspace => workspace.DefaultSignalExpression != null && workspace.DefaultSignalExpression.References(signalId)))
        {
            plan.ScheduleUpdate<Workspace>(workspace.Id,
                current =>
                {
                    // The check is repeated on the copy current at update time; if that copy no
                    // longer references the signal, the callback returns false and leaves it
                    // unchanged.
                    if (current.DefaultSignalExpression == null ||
                        !current.DefaultSignalExpression.References(signalId))
                        return false;
                    
                    current.DefaultSignalExpression = current.DefaultSignalExpression.WithoutReference(signalId);
                    return true;
                });
        }

        reason = null;
        return true;
    }
}
