/*
 * Blocks deletion of a NuGet feed while the package of any hosted app points at it, and names
 * those apps' ids in the reason. It reads through the document session passed to the constructor.
 */
using System;
using System.Linq;
using Draritro;
using Draritro.Deletion;
using Seq.Server.Data.Documents.Feeds;
using Seq.Server.Data.Documents.Apps;

namespace Seq.Server.Data.Documents.Feeds.Deletions
{
    class AppFeedDeletedPolicy : IDeletionPolicy<NuGetFeed>
    {
        readonly IDocumentSession _store;

        public AppFeedDeletedPolicy(IDocumentSession store)
        {
            if (store == null) throw new ArgumentNullException("store");
            _store = store;
        }

        public bool CanDelete(NuGetFeed document, out string reason, out Action doIt)
        {
            // No follow-up action is supplied, so doIt is null for both outcomes.
            doIt = null;

            var hostedApps = _store
                .Enumerate<HostedApp>()
                .Where(a => a.Value.Package?.NuGetFeedId == document.Id)
                .ToList();

            if (hostedApps.Count == 0)
            {
                reason = null;
                return true;
            }

            // Example: apps with ids A and B give "The feed is in use by hosted apps: A, B."
            var problemIds = string.Join(", ", hostedApps.Select(a => a.Value.Id));
            reason = $"The feed is in use by hosted apps: {problemIds}.";
            return false;
        }
    }
}
