/*
 * Blocks deletion of a NuGet feed while any hosted app's package refers to it by feed id;
 * otherwise it allows deletion and returns no cleanup action.
 */
using Seq.Server.Data.Feeds;
using Draritro;
using Draritro.Documents;

namespace Seq.Server.Data.Apps.Deletions;

class AppFeedDeletedPolicy : IDeletionPolicy<NuGetFeed>
{
    readonly DocumentSession _store;

    public AppFeedDeletedPolicy(DocumentSession store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public bool CanDelete(NuGetFeed document, out string? reason, out Action? doIt)
    {
        doIt = null;

        // Apps with no Package give null through the null-conditional, which never equals the feed
        // id, so they never block deletion.
        var hostedApps = _store.Enumerate<HostedApp>().Where(a => a.Value.Package?.NuGetFeedId == document.Id).ToList();
        if (hostedApps.Count == 0)
        {
            reason = null;
            return true;
        }

        // The refusal names each blocking app by document id, e.g. "The feed is in use by hosted
        // apps: a1, a2."
        var appNames = string.Join(", ", hostedApps.Select(a => a.Value.Id));
        reason = $"The feed is in use by hosted apps: {appNames}.";
        return false;
    }
}
