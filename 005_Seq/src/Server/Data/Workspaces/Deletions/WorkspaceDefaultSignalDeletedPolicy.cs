/*
 * Never refuses the deletion of a signal. The returned action finds every workspace whose default
 * signal expression references the signal, replaces the expression with WithoutReference's result,
 * and stores that workspace.
 */
using System;
using Seq.Server.Data.Signals;
using Seq.Server.Data.Workspaces;
using Draritro;

namespace Seq.Server.Data.Workspaces.Deletions;

class WorkspaceDefaultSignalDeletedPolicy : IDeletionPolicy<Signal>
{
    readonly DocumentSession _store;

    public WorkspaceDefaultSignalDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Signal document, out string? reason, out Action? doIt)
    {
        doIt = () =>
        {
            foreach (var (_, workspace) in _store.Enumerate<Workspace>())
            {
                // Workspaces with no default expression are skipped.
                if (workspace.DefaultSignalExpression != null && workspace.DefaultSignalExpression.References(document.Id))
                {
                    workspace.DefaultSignalExpression = workspace.DefaultSignalExpression.WithoutReference(document.Id);
                    _store.Store(workspace);
                }
            }
        };

        reason = null;
        return true;
    }
}
