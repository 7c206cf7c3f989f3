/*
 * Deletion policy for signals, queries, dashboards and views that always allows deletion and
 * removes the deleted item's id from each workspace listing it. Each public CanDelete selects the
 * matching id list of a workspace and passes it to the shared private overload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Data.Dashboarding;
using Seq.Data.Metrics;
using Seq.Data.Queries;
using Seq.Data.Signals;
using Seq.Features.Security;
using Seq.Metastore;

namespace Seq.Data.Workspaces.Deletions;

class WorkspaceItemDeletedPolicy :
    IDeletionPolicy<Signal>,
    IDeletionPolicy<Dashboard>,
    IDeletionPolicy<Query>,
    IDeletionPolicy<View>
{
    readonly DocumentSession _store;

    public WorkspaceItemDeletedPolicy(DocumentSession store)
    {
        _store = store;
    }

    public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(ws => ws.SignalIds, document.Id, plan, out reason);
    }
    
    public bool CanDelete(Query document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(ws => ws.QueryIds, document.Id, plan, out reason);
    }
    
    public bool CanDelete(Dashboard document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(ws => ws.DashboardIds, document.Id, plan, out reason);
    }

    public bool CanDelete(View document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(ws => ws.ViewIds, document.Id, plan, out reason);
    }

    private bool CanDelete(Func<Workspace, List<string>> accItems, string item, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        // Workspaces are matched on the loaded copies, but the scheduled update removes the id
        // from the copy current at update time; List.Remove returns false if the id is already
        // gone and removes only the first occurrence if it is listed twice.
        foreach (var workspace in _store.LoadAll<Workspace>().Where(ws => accItems(ws).Contains(item)))
        {
            plan.ScheduleUpdate<Workspace>(workspace.Id,
                (current) => accItems(current).Remove(item));
        }

        reason = null;

        return true;
    }
}
