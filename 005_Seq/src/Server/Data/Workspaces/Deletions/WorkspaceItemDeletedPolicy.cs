/*
 * One policy serves signals, dashboards and SQL queries. Each overload picks the workspace list
 * that holds that kind of id and hands off to the private helper. The helper never refuses; its
 * action removes the id from every workspace's list, bumping Version and storing only the
 * workspaces that changed.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Data.Dashboarding;
using Seq.Server.Data.Signals;
using Seq.Server.Data.SqlQueries;
using Seq.Server.Data.Workspaces;
using Draritro;

namespace Seq.Server.Data.Workspaces.Deletions;

class WorkspaceItemDeletedPolicy :
    IDeletionPolicy<Signal>,
    IDeletionPolicy<Dashboard>,
    IDeletionPolicy<SqlQuery>
{
    readonly DocumentSession _store;

    public WorkspaceItemDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Signal document, out string? reason, out Action? doIt)
    {
        return CanDelete(ws => ws.SignalIds, document.Id, out reason, out doIt);
    }

    public bool CanDelete(SqlQuery document, out string? reason, out Action? doIt)
    {
        return CanDelete(ws => ws.QueryIds, document.Id, out reason, out doIt);
    }

    public bool CanDelete(Dashboard document, out string? reason, out Action? doIt)
    {
        return CanDelete(ws => ws.DashboardIds, document.Id, out reason, out doIt);
    }

    /// <summary>
    /// accItems returns the workspace's own list, so removing from it edits the workspace directly.
    /// </summary>
    bool CanDelete(Func<Workspace, List<string>> accItems, string item, out string? reason, out Action? doIt)
    {
        doIt = () =>
        {
            foreach (var (_, workspace) in _store.Enumerate<Workspace>())
            {
                var acc = accItems(workspace);
                // Remove returns false when the id is absent, so those workspaces are neither
                // versioned nor stored. It removes only the first occurrence.
                if (acc.Remove(item))
                {
                    workspace.Version++;
                    _store.Store(workspace);
                }
            }
        };
        
        reason = null;
        return true;
    }

}
