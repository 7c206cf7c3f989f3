/*
 * Deletion rule that blocks removing a NuGet feed while any hosted app's package still names it,
 * and reports the ids of the blocking apps.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Data.Feeds;
using Seq.Metastore;

namespace Seq.Data.Apps.Deletions;

class AppFeedDeletedPolicy : IDeletionPolicy<NuGetFeed>
{
    readonly DocumentSession _store;

    public AppFeedDeletedPolicy(DocumentSession store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public bool CanDelete(NuGetFeed document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        // Loads every HostedApp in the session and keeps those whose package's NuGetFeedId equals
        // the feed's id.
        var affectedApps = _store.LoadAll<HostedApp>()
            .Where(a => a.Package?.NuGetFeedId == document.Id)
            .ToList();
    
        if (affectedApps.Count == 0)
        {
            reason = null;
            return true;
        }
    
        // Each matching app's id appears once, so the reason names every app that blocks deletion.
        var appIds = string.Join(", ", affectedApps.Select(a => a.Id));
        reason = $"The feed is in use by hosted apps: {appIds}.";
        return false;
    }
}
